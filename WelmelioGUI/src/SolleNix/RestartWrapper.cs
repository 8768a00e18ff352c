/*
 * Coordinates processes around an update restart through a shared file in
 * SettingsManager.DataPath, guarded by a machine-wide named mutex. The constructor makes sure the
 * file exists and has the wanted permissions, then watches it for writes. The Signal methods
 * overwrite it with one of three fixed ASCII messages, and every watching instance reads it back
 * and raises UpdateAvailable, RestartSelf or GoAhead. Every read and write of the file holds the
 * mutex, so a reader never sees a half-written message. WaitForProcessTermination and
 * RunRestartWrapper are separate helpers: one polls until named executables are gone, the other
 * launches a self-deleting copy of SolleNix.exe through a batch file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Threading;
using Welmelio.Common.Settings;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace SolleNix {
    public class RestartWrapper : IDisposable {
        /// <summary>
        /// The message texts written here are matched exactly, after trimming, in
        /// fileWatcher_Changed, so any change of wording must be made on both sides.
        /// </summary>
        private static string IPC_FILE = SettingsManager.DataPath + "lbupdateripc.dat";

        private Mutex fileMutex;

        /// <summary>
        /// Raised on the watcher's worker thread, not the thread that created the instance, and at
        /// most once per handled file change.
        /// </summary>
        public event EventHandler UpdateAvailable;
        public event EventHandler RestartSelf;
        public event EventHandler GoAhead;

        private FileSystemWatcher fileWatcher;

        public RestartWrapper() {
            bool createdNew;

            // Everyone gets Synchronize to wait on the mutex and Modify to release it, so
            // processes under other accounts sharing the name can take part.
            MutexAccessRule accessRule = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.Synchronize | MutexRights.Modify, AccessControlType.Allow);
            MutexSecurity mutexSecurity = new MutexSecurity();
            mutexSecurity.AddAccessRule(accessRule);

            // The Global prefix makes the name visible in all sessions. Since initiallyOwned is
            // false, the mutex is taken only by the WaitOne calls.
            fileMutex = new Mutex(false, @"Global\0E2DC123-FEB2-4455-807F-1EC8B15AD0A8", out createdNew, mutexSecurity);
            // Normally runs once. It repeats only when an AbandonedMutexException reaches the
            // outer catch, which releases that mutex before trying again.
            while (true) {
                try {
                    try {
                        // WaitOne still acquires an abandoned mutex, so the exception is ignored
                        // and the file work goes ahead.
                        fileMutex.WaitOne();
                    } catch (AbandonedMutexException) { }
                    try {
                        //Create file
                        if (!File.Exists(IPC_FILE)) {
                            // A new file holds three bytes that match no message, so a reader
                            // treats it as unrecognized and raises nothing.
                            FileStream fs = File.Create(IPC_FILE);
                            fs.Write(new byte[] { Convert.ToByte('I'), Convert.ToByte('P'), Convert.ToByte('C') }, 0, 3);
                            fs.Flush();
                            fs.Close();
                            fs.Dispose();
                            fs = null;
                        }

                        //Explicitly set Administrators and Everyone file rights
                        SetFilePermissions();
                    } catch (Exception) { }
                    fileMutex.ReleaseMutex();
                    break;
                } catch (AbandonedMutexException ame) {
                    if (ame.Mutex != null) {
                        ame.Mutex.ReleaseMutex();
                    }
                }
            }

            // Only LastWrite changes to this one file name trigger the handler. The Signal
            // methods' truncate-and-write produces such a change in every instance, this one
            // included.
            fileWatcher = new FileSystemWatcher(Path.GetDirectoryName(IPC_FILE), Path.GetFileName(IPC_FILE));
            fileWatcher.NotifyFilter = NotifyFilters.LastWrite;
            fileWatcher.Changed += new FileSystemEventHandler(fileWatcher_Changed);
            fileWatcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// A new delegate over the same method compares equal to the subscribed one, so this
        /// removal does unsubscribe.
        /// </summary>
        public void Dispose() {
            fileWatcher.EnableRaisingEvents = false;
            fileWatcher.Changed -= new FileSystemEventHandler(fileWatcher_Changed);
            fileWatcher.Dispose();
        }

        /// <summary>
        /// Takes the mutex, truncates the existing file, writes the message, then releases.
        /// FileMode.Truncate requires the file to exist, which the constructor ensures. Any I/O
        /// failure is swallowed, and the signal is then simply not sent.
        /// </summary>
        public void SignalUpdateAvailable() {
            try {
                try {
                    fileMutex.WaitOne();
                } catch (AbandonedMutexException) { }
                try {
                    byte[] buf = Encoding.ASCII.GetBytes("Update available");

                    FileStream fs = File.Open(IPC_FILE, FileMode.Truncate, FileAccess.Write);
                    fs.Write(buf, 0, buf.Length);
                    fs.Flush();
                    fs.Close();
                    fs.Dispose();
                    fs = null;
                } catch (Exception) {
                }
                fileMutex.ReleaseMutex();
            } catch (AbandonedMutexException ame) {
                if (ame.Mutex != null) {
                    ame.Mutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Same steps as SignalUpdateAvailable, with the text that fileWatcher_Changed maps to
        /// RestartSelf.
        /// </summary>
        public void SignalSelfRestart() {
            try {
                try {
                    fileMutex.WaitOne();
                } catch (AbandonedMutexException) { }
                try {
                    byte[] buf = Encoding.ASCII.GetBytes("Restart self");

                    FileStream fs = File.Open(IPC_FILE, FileMode.Truncate, FileAccess.Write);
                    fs.Write(buf, 0, buf.Length);
                    fs.Flush();
                    fs.Close();
                    fs.Dispose();
                    fs = null;
                } catch (Exception) {
                }
                fileMutex.ReleaseMutex();
            } catch (AbandonedMutexException ame) {
                if (ame.Mutex != null) {
                    ame.Mutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Same steps again, with the text mapped to GoAhead.
        /// </summary>
        public void SignalStart() {
            try {
                try {
                    fileMutex.WaitOne();
                } catch (AbandonedMutexException) { }
                try {
                    byte[] buf = Encoding.ASCII.GetBytes("Go ahead");

                    FileStream fs = File.Open(IPC_FILE, FileMode.Truncate, FileAccess.Write);
                    fs.Write(buf, 0, buf.Length);
                    fs.Flush();
                    fs.Close();
                    fs.Dispose();
                    fs = null;
                } catch (Exception) {
                }
                fileMutex.ReleaseMutex();
            } catch (AbandonedMutexException ame) {
                if (ame.Mutex != null) {
                    ame.Mutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Blocks, polling once a second with no timeout, until no running process has an
        /// executable file name listed in processNames. Matching is exact and case-sensitive on the
        /// name with extension, e.g. "Welmelio.exe". An empty list returns after the first scan.
        /// </summary>
        public void WaitForProcessTermination(List<string> processNames) {
            bool runningProcess = true;
            while (runningProcess) {
                Process[] processes = Process.GetProcesses();
                List<string> fileNames = new List<string>();

                foreach (Process p in processes) {
                    // A process that has exited or cannot be opened throws or is skipped, so it
                    // counts as not running.
                    try {
                        p.Refresh();

                        // Below major version 6, MainModule is used. From version 6 on, the
                        // limited-query access right exists and can open processes whose
                        // MainModule cannot be read.
                        if (Environment.OSVersion.Version.Major < 6) {
                            if (p.MainModule != null) {
                                fileNames.Add(Path.GetFileName(p.MainModule.FileName));
                            }
                        } else {
                            StringBuilder name = new StringBuilder(1024);

                            IntPtr processHandle = OpenProcess(ProcessAccessFlags.ProcessQueryLimitedInformation, false, p.Id);
                            if (processHandle != IntPtr.Zero) {
                                try {
                                    // Passed in as the buffer size in characters and set on return
                                    // to the length written.
                                    int capacity = name.Capacity;
                                    if (QueryFullProcessImageName(processHandle, 0, name, out capacity)) {
                                        fileNames.Add(Path.GetFileName(name.ToString()));
                                    }
                                } finally {
                                    CloseHandle(processHandle);
                                }
                            }
                        }
                    } catch (Exception) { }
                }

                System.Collections.Generic.IEnumerable<string> welmelioProcesses = fileNames.Where(p => processNames.Contains(p));
                if (welmelioProcesses.Count() == 0) {
                    runningProcess = false;
                } else {
                    Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// Starts a detached restarter and returns without waiting. workingPath is concatenated
        /// directly, so it must end with a separator: "C:\App\" and "Welmelio.exe" give the copy
        /// "C:\App\lbr_Welmelio.exe" and the batch "C:\App\lbr_Welmelio.exe_wrapper.bat".
        /// </summary>
        public void RunRestartWrapper(string workingPath, string fileName, string serviceName, bool replace, bool delay) {
            if (!Directory.Exists(workingPath)) {
                throw new ArgumentException("Path does not exist", workingPath);
            }

            string restarter = workingPath + "lbr_" + fileName;
            string batchFile = restarter + "_wrapper.bat";

            StringBuilder batch = new StringBuilder();
            batch.AppendLine("@echo off");
            // Forwards up to eight parameters to the copy, keeping their quotes. Once that command
            // returns, the batch deletes the copy and then itself through %0.
            batch.AppendLine("\"" + restarter + "\" %1 %2 %3 %4 %5 %6 %7 %8");
            batch.AppendLine("del \"" + restarter + "\"");
            batch.AppendLine("del %0");

            // The copy runs instead of the installed SolleNix.exe, which leaves that file free to
            // be replaced. Overwrite is true, so a leftover copy from a previous run is replaced.
            File.Copy(SettingsManager.InstallPath + "SolleNix.exe", restarter, true);
            File.WriteAllText(batchFile, batch.ToString());

            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = batchFile;
            psi.UseShellExecute = true;
            psi.CreateNoWindow = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            psi.Arguments = "";

            // For delay false, replace true and no serviceName, the result is /delay=10
            // /replace="Welmelio.exe" /exec="Welmelio.exe". A non-empty serviceName puts /service
            // in place of /exec. At most three arguments result, well within the eight the batch
            // forwards.
            if (delay) {
                psi.Arguments += "/delay=60 ";
            } else {
                psi.Arguments += "/delay=10 ";
            }

            if (replace) {
                psi.Arguments += "/replace=\"" + fileName + "\" ";
            }

            if (!String.IsNullOrEmpty(serviceName)) {
                psi.Arguments += "/service=\"" + serviceName + "\" ";
            } else {
                psi.Arguments += "/exec=\"" + fileName + "\" ";
            }

            try {
                Welmelio.Common.LogSystem.Log.Instance.WriteLine(Welmelio.Common.LogSystem.LogLevel.MessageImportant, "Startar \"" + psi.FileName + "\" " + psi.Arguments);
                // A failure here is logged and swallowed, so the caller is never told the
                // restarter did not launch.
                Process.Start(psi);
            } catch (Exception e) {
                Welmelio.Common.LogSystem.Log.Instance.WriteLine(Welmelio.Common.LogSystem.LogLevel.Error, "Kunde inte starta omstartsprocess", e);
            }
        }

        /// <summary>
        /// Raising is switched off while this runs, so writes made meanwhile raise no extra event,
        /// and is switched back on at the end. The loop runs only while some event has a
        /// subscriber.
        /// </summary>
        private void fileWatcher_Changed(object sender, FileSystemEventArgs e) {
            fileWatcher.EnableRaisingEvents = false;
            while (RestartSelf != null || UpdateAvailable != null || GoAhead != null) {
                string ipc = "";

                try {
                    try {
                        fileMutex.WaitOne();
                    } catch (AbandonedMutexException) { }
                    try {
                        FileStream fs = File.Open(IPC_FILE, FileMode.Open, FileAccess.Read);
                        byte[] buf = new byte[fs.Length];
                        fs.Read(buf, 0, buf.Length);
                        fs.Close();
                        fs.Dispose();
                        fs = null;

                        ipc = Encoding.ASCII.GetString(buf).Trim();
                    } catch (Exception) {
                    }
                    fileMutex.ReleaseMutex();
                } catch (AbandonedMutexException ame) {
                    if (ame.Mutex != null) {
                        ame.Mutex.ReleaseMutex();
                    }
                }

                // A read that fails, or that sees the file just after truncation, yields "". The
                // loop then sleeps 100 ms and rereads; a next read of "Go ahead" raises GoAhead
                // once and ends the loop. Text matching nothing, such as the initial "IPC", ends
                // the loop with no event.
                EventHandler eventHandler = null;
                if (ipc == "Update available") {
                    eventHandler = UpdateAvailable;
                } else  if (ipc == "Restart self") {
                    eventHandler = RestartSelf;
                } else if (ipc == "Go ahead") {
                    eventHandler = GoAhead;
                }

                if (eventHandler != null) {
                    eventHandler(this, null);
                    break;
                } else if (ipc != "") {
                    break;
                }
                Thread.Sleep(100);
            }

            fileWatcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Checks, counting inherited rules, that Administrators hold FullControl and Everyone
        /// holds exactly Read. For each SID only the last rule seen is kept. If it falls short, it
        /// is removed and replaced, and the ACL is written back only when something changed.
        /// </summary>
        private void SetFilePermissions() {
            bool adminsFull = false;
            bool everyoneRead = false;

            SecurityIdentifier AdminsSid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            SecurityIdentifier EveryoneSid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            FileSystemAccessRule AdminRule = null;
            FileSystemAccessRule EveryoneRule = null;

            FileSecurity accessControl = File.GetAccessControl(IPC_FILE);
            foreach (FileSystemAccessRule fsAccessRule in accessControl.GetAccessRules(true, true, typeof(SecurityIdentifier))) {
                if (fsAccessRule.IdentityReference == AdminsSid) {
                    AdminRule = fsAccessRule;
                    if ((fsAccessRule.FileSystemRights & FileSystemRights.FullControl) == FileSystemRights.FullControl) {
                        adminsFull = true;
                    }
                } else if (fsAccessRule.IdentityReference == EveryoneSid) {
                    EveryoneRule = fsAccessRule;
                    // Synchronize is masked out because Read rules usually carry it.
                    // Read|Synchronize counts as Read, while Read|Write does not and gets
                    // replaced.
                    if ((fsAccessRule.FileSystemRights & ~FileSystemRights.Synchronize) == FileSystemRights.Read) {
                        everyoneRead = true;
                    }
                }
            }

            bool change = false;
            if (!adminsFull) {
                if (AdminRule == null) {
                    accessControl.AddAccessRule(new FileSystemAccessRule(AdminsSid, FileSystemRights.FullControl, AccessControlType.Allow));
                } else {
                    accessControl.RemoveAccessRule(AdminRule);
                    accessControl.AddAccessRule(new FileSystemAccessRule(AdminsSid, FileSystemRights.FullControl, AccessControlType.Allow));
                }
                change = true;
            }
            if (!everyoneRead) {
                if (EveryoneRule == null) {
                    accessControl.AddAccessRule(new FileSystemAccessRule(EveryoneSid, FileSystemRights.Read, AccessControlType.Allow));
                } else {
                    accessControl.RemoveAccessRule(EveryoneRule);
                    accessControl.AddAccessRule(new FileSystemAccessRule(EveryoneSid, FileSystemRights.Read, AccessControlType.Allow));
                }
                change = true;
            }

            if (change) {
                File.SetAccessControl(IPC_FILE, accessControl);
            }
        }

        /// <summary>
        /// The values are the Win32 PROCESS_QUERY_INFORMATION and PROCESS_QUERY_LIMITED_INFORMATION
        /// access rights.
        /// </summary>
        [Flags]
        private enum ProcessAccessFlags : uint {
            ProcessQueryInformation = (0x00000400),
            ProcessQueryLimitedInformation = (0x00001000),
        }

        /// <summary>
        /// A dwFlags of 0 asks for a Win32 path rather than a native device path.
        /// </summary>
        [DllImport("kernel32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool QueryFullProcessImageName([In]IntPtr hprocess, [In]int dwFlags, [Out]StringBuilder lpExeName, out int size);

        [DllImport("kernel32.dll")]
        static extern IntPtr OpenProcess(ProcessAccessFlags dwDesiredAccess, bool bInheritHandle, int dwProcessId);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool CloseHandle(IntPtr hHandle);
    }
}
