using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Resources;
using System.Threading;

namespace UtilityClasses
{
    /// <summary>
    /// Writes Windows event log entries whose texts come from the calling assembly's resources,
    /// cached as one table per assembly. T must be an int-backed enum with a member named Source.
    /// </summary>
    public class DBEventLog<T>
    {
        private static readonly Dictionary<string, Dictionary<T, string>> Messages = new Dictionary<string, Dictionary<T, string>>();

        public static void Write(EventLogEntryType level, T id, params object[] args)
        {
            // The calling assembly decides which resources hold the messages, so Write must be
            // called directly from that assembly.
            Assembly caller = Assembly.GetCallingAssembly();
            string assemblyName = caller.GetName().Name;
            if (!Messages.ContainsKey(assemblyName))
            {
                Initialise(assemblyName, caller);
            }
            // The Source member's text is the event source name. Enum.Parse throws here, outside
            // the try, if T has no Source member.
            string source = Messages[assemblyName][(T)Enum.Parse(typeof(T), "Source")];
            try
            {
                if (EventLog.SourceExists(source))
                {
                    // Save to the event log on a separate thread in case the event log is busy or event log access is not granted.
                    // Don't want to delay processing while waiting for the event log to become available.
                    new Thread(() =>
                    {
                        try
                        {
                            EventLog.WriteEntry(source, string.Format(Messages[assemblyName][id], args), level, (int)(object)id);
                        }
                        catch
                        {
                        }
                    }).Start();
                }
            }
            catch
            {
            }
        }

        private static void Initialise(string assemblyName, Assembly callerAssembly)
        {
            Dictionary<T, string> messages = new Dictionary<T, string>();
            // The DBResults assembly keeps its resources under the SyraTixResults name.
            ResourceManager manager = new ResourceManager((assemblyName.Equals("DBResults") ? "SyraTixResults" : assemblyName) + ".Properties.Resources", callerAssembly);
            foreach (T member in Enum.GetValues(typeof(T)))
            {
                // Each member reads resource key Event_<name>, for example Event_Source. A missing
                // key stores null.
                string message = manager.GetString("Event_" + member, CultureInfo.CurrentUICulture);
                messages.Add(member, message);
            }
            Messages[assemblyName] = messages;
        }
    }
}
