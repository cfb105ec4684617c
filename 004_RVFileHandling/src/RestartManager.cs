/*
 * Finds the processes that hold a file open by opening a Restart Manager session, registering the
 * one path, and calling RmGetList twice: first with no array to learn how many entries there are,
 * then with an array of that size. Any nonzero status from the session, registration or listing
 * calls becomes an exception. The session is ended in every case, and processes that exit before
 * they can be looked up are left out of the list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace RVFileHandling
{
    /// <summary>
    /// Asks the system's Restart Manager which processes hold a file open. Where the service is
    /// missing the call throws, and the caller handles that.
    /// </summary>
    internal static class RestartManager
    {
        /// <summary>
        /// RmGetList returns this status when the array it was given is too small, which is the
        /// expected answer to the first call with no array.
        /// </summary>
        private const int ErrorMoreData = 234;

        /// <summary>
        /// The field order and layout must match the native structure. The start time, together
        /// with the id, tells a process apart from a later one that reuses the id.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RmUniqueProcess
        {
            public int ProcessId;
            public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
        }

        /// <summary>
        /// The fixed string sizes are inline character buffers, so they must match the native
        /// structure or every element after the first would be read at the wrong offset.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct RmProcessInfo
        {
            public RmUniqueProcess Process;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string AppName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string ServiceShortName;
            public int ApplicationType;
            public uint AppStatus;
            public uint TSSessionId;
            [MarshalAs(UnmanagedType.Bool)] public bool Restartable;
        }

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmStartSession(out uint sessionHandle, int sessionFlags, string sessionKey);

        [DllImport("rstrtmgr.dll")]
        private static extern int RmEndSession(uint sessionHandle);

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmRegisterResources(uint sessionHandle, uint files, string[] fileNames, uint applications, RmUniqueProcess[] processes, uint services, string[] serviceNames);

        [DllImport("rstrtmgr.dll")]
        private static extern int RmGetList(uint sessionHandle, out uint needed, ref uint count, [In, Out] RmProcessInfo[] processes, ref uint rebootReasons);

        public static List<Process> GetProcessesLockingFile(string path)
        {
            var processes = new List<Process>();
            // Each call uses a fresh GUID as its session key, so calls never share a session.
            if (RmStartSession(out var handle, 0, Guid.NewGuid().ToString()) != 0)
            {
                throw new Exception("Could not begin a restart session.");
            }
            try
            {
                // A count of zero makes the first RmGetList call only report how many entries are
                // needed.
                uint count = 0, reasons = 0;
                if (RmRegisterResources(handle, 1, new[] { path }, 0, null, 0, null) != 0)
                {
                    throw new Exception("Could not register the file.");
                }
                var result = RmGetList(handle, out var needed, ref count, null, ref reasons);
                // Any other status skips this block: zero means nothing holds the file and the
                // empty list is returned, while an error reaches the throw below.
                if (result == ErrorMoreData)
                {
                    var infos = new RmProcessInfo[needed];
                    // On input the count gives the array's length; on output it holds the number
                    // of entries filled. If more processes open the file between the two calls,
                    // the second call can report more data again, and that status reaches the
                    // throw below.
                    count = needed;
                    result = RmGetList(handle, out needed, ref count, infos, ref reasons);
                    // Entries are read only when the second call succeeded.
                    for (var i = 0; result == 0 && i < count; i++)
                    {
                        try
                        {
                            // GetProcessById throws ArgumentException when no running process has
                            // that id.
                            processes.Add(Process.GetProcessById(infos[i].Process.ProcessId));
                        }
                        catch (ArgumentException)
                        {
                            // The process has exited since the list was made.
                        }
                    }
                }
                if (result != 0)
                {
                    throw new Exception("Could not list the processes holding the file.");
                }
            }
            finally
            {
                // This runs on success and after any throw, so no session is left open.
                RmEndSession(handle);
            }
            return processes;
        }
    }
}
