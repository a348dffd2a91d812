/*
 * Answers three questions about files through Win32 calls: whether a file can be opened
 * exclusively, which processes hold it open, and which program the shell uses for an extension.
 * The holder lookup runs a Restart Manager session that registers the one path, asks for the
 * needed count, then fetches the list and maps process IDs to Process objects. The association
 * lookup calls AssocQueryString twice, once for the buffer size and once for the text, and then
 * trims a command line down to its executable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace Quarelix.NüHelp
{
    public static class FileUtil
    {
        private const int RmRebootReasonNone = 0;
        private const int CCH_RM_MAX_APP_NAME = 255;
        /// <summary>
        /// The native name limits exclude the terminator, which is why the marshalled string fields
        /// below are one character longer, 256 and 64.
        /// </summary>
        private const int CCH_RM_MAX_SVC_NAME = 63;

        private enum RM_APP_TYPE
        {
            RmUnknownApp = 0,
            RmMainWindow = 1,
            RmOtherWindow = 2,
            RmService = 3,
            RmExplorer = 4,
            RmConsole = 5,
            RmCritical = 1000
        }

        [Flags]
        public enum AssocF
        {
            Init_NoRemapCLSID = 0x1,
            Init_ByExeName = 0x2,
            /// <summary>
            /// Shares the value 0x2 with Init_ByExeName, so either name sets the same flag.
            /// </summary>
            Open_ByExeName = 0x2,
            Init_DefaultToStar = 0x4,
            Init_DefaultToFolder = 0x8,
            NoUserSettings = 0x10,
            NoTruncate = 0x20,
            Verify = 0x40,
            RemapRunDll = 0x80,
            NoFixUps = 0x100,
            IgnoreBaseClass = 0x200
        }

        public enum AssocStr
        {
            Command = 1,
            Executable,
            FriendlyDocName,
            FriendlyAppName,
            NoOpen,
            ShellNewValue,
            DDECommand,
            DDEIfExec,
            DDEApplication,
            DDETopic
        }

        private struct RM_UNIQUE_PROCESS
        {
            public int dwProcessId;
            public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
        }

        //The structure that describes a registered resource 
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct RM_PROCESS_INFO
        {
            /// <summary>
            /// Fields are laid out in order with Unicode strings so an array of these matches what
            /// RmGetList writes into it.
            /// </summary>
            public RM_UNIQUE_PROCESS Process;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string strAppName;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string strServiceShortName;

            public RM_APP_TYPE ApplicationType;
            public uint AppStatus;
            public uint TSSessionId;
            [MarshalAs(UnmanagedType.Bool)]
            public bool bRestartable;
        }

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmRegisterResources(uint pSessionHandle,
            UInt32 nFiles,
            string[] rgsFilenames,
            UInt32 nApplications,
            [In] RM_UNIQUE_PROCESS[] rgApplications,
            UInt32 nServices,
            string[] rgsServiceNames);

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Auto)]
        private static extern int RmStartSession(out uint pSessionHandle, int dwSessionFlags, string strSessionKey);

        [DllImport("rstrtmgr.dll")]
        private static extern int RmEndSession(uint pSessionHandle);

        [DllImport("rstrtmgr.dll")]
        private static extern int RmGetList(uint dwSessionHandle,
            out uint pnProcInfoNeeded,
            ref uint pnProcInfo,
            [In, Out] RM_PROCESS_INFO[] rgAffectedApps,
            ref uint lpdwRebootReasons);

        [DllImport("Shlwapi.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern uint AssocQueryString(AssocF flags, AssocStr str, string pszAssoc, string pszExtra, [Out] StringBuilder pszOut, [In][Out] ref uint pcchOut);

        public static bool IsFileLocked(FileInfo file)
        {
            // Only IOException is caught, and that includes a missing file; an access-denied
            // failure is an UnauthorizedAccessException and propagates to the caller.
            try
            {
                // FileShare.None makes the open fail while any other handle is open on the file;
                // the empty block just closes it again.
                using (FileStream stream = file.Open(FileMode.Open, FileAccess.Read, FileShare.None))
                {
                }
            }
            catch (IOException)
            {
                //the file is unavailable because it is:
                //still being written to
                //or being processed by another thread
                //or does not exist (has already been processed)
                return true;
            }

            //file is not locked
            return false;
        }

        // returns the processes that have the file locked
        public static List<Process> GetFileLockedByProcesses(string path)
        {
            uint handle;
            // A fresh GUID gives each call its own Restart Manager session key.
            string key = Guid.NewGuid().ToString();
            List<Process> processes = new List<Process>();

            int res = RmStartSession(out handle, 0, key);
            if (res != 0)
                throw new Exception("Could not begin restart session.  Unable to determine file locker.");

            try
            {
                const int ERROR_MORE_DATA = 234;
                uint pnProcInfoNeeded = 0,
                    pnProcInfo = 0,
                    lpdwRebootReasons = RmRebootReasonNone;

                string[] resources = new string[] { path }; // Just checking on one resource.

                // Registers just the one file and no applications or services, so the session
                // reports only that file's holders.
                res = RmRegisterResources(handle, (UInt32)resources.Length, resources, 0, null, 0, null);

                if (res != 0)
                    throw new Exception("Could not register resource.");

                //Note: there's a race condition here -- the first call to RmGetList() returns
                //      the total number of process. However, when we call RmGetList() again to get
                //      the actual processes this number may have increased.
                res = RmGetList(handle, out pnProcInfoNeeded, ref pnProcInfo, null, ref lpdwRebootReasons);

                // With a zero-length buffer, RmGetList returns ERROR_MORE_DATA and the needed
                // count when any process holds the file; a result of 0 means none do, and the
                // empty list is returned.
                if (res == ERROR_MORE_DATA)
                {
                    // Create an array to store the process results
                    RM_PROCESS_INFO[] processInfo = new RM_PROCESS_INFO[pnProcInfoNeeded];
                    // Offers the whole array as capacity; on success RmGetList rewrites pnProcInfo
                    // with the number of entries it filled, which the loop then uses.
                    pnProcInfo = pnProcInfoNeeded;

                    // Get the list
                    res = RmGetList(handle, out pnProcInfoNeeded, ref pnProcInfo, processInfo, ref lpdwRebootReasons);
                    if (res == 0)
                    {
                        processes = new List<Process>((int)pnProcInfo);

                        // Enumerate all of the results and add them to the 
                        // list to be returned
                        for (int i = 0; i < pnProcInfo; i++)
                        {
                            try
                            {
                                // IDs are looked up live; a process that has exited by now makes
                                // GetProcessById throw ArgumentException and is skipped.
                                processes.Add(Process.GetProcessById(processInfo[i].Process.dwProcessId));
                            }
                            // catch the error -- in case the process is no longer running
                            catch (ArgumentException)
                            {
                            }
                        }
                    }
                    else
                        throw new Exception("Could not list processes locking resource.");
                }
                else if (res != 0)
                    throw new Exception("Could not list processes locking resource. Failed to get size of result.");
            }
            finally
            {
                // Ends the session on every way out of the try, including the thrown exceptions.
                RmEndSession(handle);
            }

            return processes;
        }

        /// <summary>
        /// Returns null when nothing is registered, when the lookup yields an empty string, or when
        /// the handler is openwith.exe, the shell's Open With picker.
        /// </summary>
        public static string GetDefaultOpenWith(string ext, string verb = "open")
        {
            // Accepts "docx" or ".docx"; the association query needs the leading dot.
            if (!ext.StartsWith("."))
                ext = "." + ext;

            string exe = FileExtentionInfo(AssocStr.Executable, ext, verb);
            // When no executable is reported, the full command line is used instead, e.g.
            // "C:\App\app.exe" "%1" with its quotes.
            if (string.IsNullOrEmpty(exe))
                exe = FileExtentionInfo(AssocStr.Command, ext, verb);
            if (exe == null)
                exe = "";

            if (exe.StartsWith("\""))
            {
                // Takes the text between the first pair of quotes: splitting the example above on
                // the quote gives "", C:\App\app.exe, a space, %1, "", and index 1 is the path; an
                // unquoted command line is left whole.
                exe = exe.Split('\"')[1];
            }
            else if (exe.StartsWith("'"))
            {
                exe = exe.Split('\'')[1];
            }

            var fileName = Path.GetFileName(exe);
            if (string.Compare(fileName, "openwith.exe", true) == 0)
                return null;

            return exe.Length == 0 ? null : exe;
        }

        private static string FileExtentionInfo(AssocStr assocStr, string doctype, string verb)
        {
            uint pcchOut = 0;
            // Passing no buffer makes the call only write the required length in characters,
            // terminator included, to pcchOut; the returned HRESULT is not checked, and a length
            // left at 0 yields an empty string.
            AssocQueryString(AssocF.Verify, assocStr, doctype, verb, null, ref pcchOut);

            if (pcchOut == 0)
            {
                return "";
            }
            else
            {
                StringBuilder pszOut = new StringBuilder((int)pcchOut);
                AssocQueryString(AssocF.Verify, assocStr, doctype, verb, pszOut, ref pcchOut);
                return pszOut.ToString();
            }
        }
    }
}
