/*
 * Static helpers read an install path and a dev-rights flag from the registry and derive
 * machine-wide and per-user data folders from them. They also open a help page, write exception
 * reports to time-stamped files, and test whether a server name means this machine.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using DBUtil;
using Microsoft.Win32;

namespace DBUtil
{
    public class Util
    {
        public Util() { }

        // Get SyraTix folder from registry
        public static string SyraTixFolder 
        {
            get
            {
                // Registry.GetValue returns null when the key is missing and "" when only the
                // value is missing.
                return (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\SyraTix\Init", "Path", "");
            }
        }

        // Check whether dev rights exist
        public static bool DevRights
        {
            get
            {
                var devRights = (string)Registry.GetValue(@"HKEY_CURRENT_USER\Software\SyraTix\Init", "DevRights", "");
                // Only the exact string "-1" counts, so a missing value gives "" and false.
                return devRights == "-1";
            }
        }

        // Get application data folder - C:\ProgramData\Syratix
        public static string CommonApplicationPath
        {
            get
            {
                //C:\ProgramData
                var appPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                //C:\ProgramData\Syratix
                appPath += @"\DesignBuilder";
                return appPath;
            }
        }

        // Get user application data folder - C:\Users\<User>\AppData\Local\SyraTix
        // For devRights, the SyraTix folder itself (to avoid users having to install as Administrator)
        public static string UserApplicationPath
        {
            get
            {
                // Under dev rights this is the registry path, which is null or "" when unset.
                return DevRights ? SyraTixFolder : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify) + @"\DesignBuilder";
            }
        }

        // Get application data folder - C:\ProgramData\Syratix or SyraTix if dev rights
        public static string AllUsersApplicationPath
        {
            get
            {
                return DevRights ? SyraTixFolder : CommonApplicationPath;
            }
        }

        // Display the help file
        public static void DisplayHelp(string page)
        {
            // The version read here, or the default when absent, is spliced into the help address,
            // and the page goes after '#'.
            var dbversion = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\SyraTix\Init", "HelpVersion", "5.4");
            Process.Start("http://www.software-help.example/helpv" + dbversion + "/#" + page);
        }

        // Get the new-line sequence
        public static string NL => Environment.NewLine;

        // Log an exception
        public static bool LogException(string message, Exception e, string outFolder)
        {
            // Exception parameters
            var systemMessage = e != null ? NL + NL + "System message is '" + e.Message + "'" : "";

            // Error message
            var msg = message + systemMessage;

            // Reports go into an Errors subfolder, which is created on demand.
            outFolder = Path.Combine(outFolder, "Errors");

            // Open error file and write message
            try
            {
                if (!Directory.Exists(outFolder))
                {
                    Directory.CreateDirectory(outFolder);
                }

                // The name changes only once a second and uses the 24-hour HH format.
                var file      = outFolder + Path.DirectorySeparatorChar + string.Format("error_{0:dd-MM-yyyy_HH-mm-ss}.txt", DateTime.Now);
                // Two reports within the same second get the same name, and StreamWriter
                // overwrites the file, so the later report replaces the earlier.
                using (var fe = new StreamWriter(file))
                {
                    fe.WriteLine(msg + fe.NewLine);
                    if (e != null)
                    {
                        fe.WriteLine("Source: " + e.Source + fe.NewLine);
                        fe.WriteLine("Stacktrace: " + e.StackTrace);
                    }
                }
            }
            catch (Exception)
            {
                // A failure to create the folder or write the file is returned as false rather
                // than thrown.
                return false;
            }

            return true;
        }

        public static bool IsLocalHost(string serverString)
        {
            var returnValue = false;

            var hostName     = Environment.MachineName;
            var domainName   = IPGlobalProperties.GetIPGlobalProperties().DomainName;
            if (serverString.ToLower().Equals("localhost") ||
                serverString.StartsWith("127.")            ||
                serverString.ToLower().Equals(hostName.ToLower()) ||
                serverString.ToLower().Equals(hostName.ToLower()+ ".") || 
                serverString.ToLower().Equals(hostName.ToLower()+ "." + domainName) || 
                serverString.ToLower().Equals("::1") || 
                serverString.ToLower().StartsWith("::ffff:127."))
            {
                returnValue = true;
            }
            return returnValue;
        }
    }
}
