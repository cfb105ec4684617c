/*
 * Log is a static per-user file logger. Its static constructor records the process id and picks a
 * per-day file under LocalApplicationData\DesignBuilder. It also reads a LoggingEnabled flag from
 * HKCU\Software\SyraTix\ResultsViewer and creates that subkey when SyraTix exists without it. Add
 * appends one tab-separated line with the time, process id, and the calling type and method, under
 * a lock. A failed write is remembered and reported just before the next entry that succeeds.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace UtilityClasses
{
    public static class Log
    {
        /// <summary>
        /// Serialises Add within this process, guarding the file append and the shared caller and
        /// suppression fields.
        /// </summary>
        private static readonly object LogLock = new object();
        /// <summary>
        /// Static and overwritten by every Add call while it holds the lock.
        /// </summary>
        private static string _callerName = "";
        private static string _method = "";
        private static readonly string Filename;
        private static readonly int ProcessId;
        /// <summary>
        /// Set when a write fails and cleared once its notice has been written.
        /// </summary>
        private static bool _suppressedLog;
        private static string _supressionCause;
        private static bool _loggingEnabled;

        public static bool LoggingEnabled
        {
            get { return _loggingEnabled; }
            // Switching off writes its marker before the flag clears, and switching on writes its
            // marker after it sets, so Add records both. Setting the current value does nothing.
            set
            {
                if (value != _loggingEnabled)
                {
                    if (_loggingEnabled)
                    {
                        Add("!! Logging disabled !!");
                    }
                    _loggingEnabled = value;
                    if (_loggingEnabled)
                    {
                        Add("!! Logging enabled !!");
                    }
                }
            }
        }

        static Log()
        {
            try
            {
                // The using block releases the Process handle once the id has been read.
                using (Process process = Process.GetCurrentProcess())
                {
                    ProcessId = process.Id;
                }

                string logPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\DesignBuilder";
                if (!Directory.Exists(logPath))
                {
                    Directory.CreateDirectory(logPath);
                }
                DateTime now = DateTime.Today;
                // Two digits each for year, month and day. The date is read once at type
                // initialisation, so a process keeps its first day's file.
                string file = $"{now.Year % 100:00}{now.Month:00}{now.Day:00}";
                Filename = logPath + @"\ResultsViewer" + file + ".log";

                // If the SyraTix key is absent, OpenSubKey returns null and the chained call
                // throws. The catch then leaves logging off.
                if (Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software").OpenSubKey("SyraTix").OpenSubKey("ResultsViewer") == null)
                {
                    Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software").OpenSubKey("SyraTix", Microsoft.Win32.RegistryKeyPermissionCheck.ReadWriteSubTree).CreateSubKey("ResultsViewer");
                }
                // A value of another type makes the int cast throw, which ends in the catch with
                // logging off.
                LoggingEnabled = (int)Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\SyraTix\ResultsViewer", "LoggingEnabled", 0) != 0;
            }
            catch (Exception)
            {
                LoggingEnabled = false;
            }
        }

        /// <summary>
        /// Add an entry to the log.
        /// </summary>
        /// <param name="format">Format string as in string.Format()</param>
        /// <param name="p">Parameters to substitute in format string</param>
        public static void Add(string format, params object[] p)
        {
            // When logging is off, nothing is formatted or written.
            if (LoggingEnabled)
            {
                lock (LogLock)
                {
                    #pragma warning disable CA1305 // Implicit string.Format/string.Concat/DateTime.ToString can cause errors if the thread CurrentCulture is different than the user's CurrentCulture
                    string now = DateTime.Now.ToString(CultureInfo.CurrentCulture);
                    #pragma warning restore CA1305 // Implicit string.Format/string.Concat/DateTime.ToString can cause errors if the thread CurrentCulture is different than the user's CurrentCulture

                    // Frame 1 is the direct caller of Add; for the setter's markers, that is
                    // set_LoggingEnabled.
                    MethodBase caller = new StackFrame(1).GetMethod();
                    _callerName = caller.ReflectedType?.Name ?? "";
                    _method = caller.Name;

                    // This runs outside the try below, so a FormatException reaches the caller.
                    string message = string.Format(format, p);

                    // Argument index 4 puts ProcessId second; the time is padded to 20, the
                    // process id to 6, the class to 25 and the method to 22.
                    string entry = string.Format("{0,-20}\t{4,-6}\t{1,-25}\t{2,-22}\t{3}",
                        now,
                        _callerName,
                        _method,
                        message,
                        ProcessId);

                    try
                    {
                        // Append creates the file if it is absent. FileShare.ReadWrite lets other
                        // processes keep the same file open, since the lock only covers this
                        // process.
                        using (FileStream stream = new FileStream(Filename, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                        {
                            using (StreamWriter writer = new StreamWriter(stream))
                            {
                                // if failed to log message, log the fact in the next log entry
                                if (_suppressedLog)
                                {
                                    // The notice comes before the new entry, so the gap shows
                                    // where entries went missing.
                                    writer.WriteLine("*** Log entries have been lost due to an exception ***" +
                                                     "\r\n\r\n{0}\r\n*** - ***", _supressionCause);
                                    _suppressedLog = false;
                                }
                                writer.WriteLine(entry);
                                writer.Flush();
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Only the first failure's cause is kept until a write succeeds.
                        if (!_suppressedLog)
                        {
                            _suppressedLog = true;
                            _supressionCause = e.ToString();
                        }
                    }
                }
            }
        }
    }
}
