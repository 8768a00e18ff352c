/*
 * Coordinates several processes through one shared file, guarded by a machine-wide named mutex,
 * and launches a copy of SolleNix.exe to restart or replace a program. A caller writes one of
 * three fixed ASCII messages into the file with a Signal method. Every instance watching that
 * file, the writer's own included, then reads the message under the mutex and raises the matching
 * event. The constructor must run first: it creates the mutex, creates the file if it is missing,
 * fixes its permissions and starts the watcher that the Signal methods rely on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.IO;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace SolleNix
{
    public class RestartWrapper : IDisposable
    {
        /// <summary>
        /// Access rights passed to OpenProcess; only the limited query right is used below.
        /// </summary>
        [Flags]
        private enum ProcessAccessFlags : uint
        {
            ProcessQueryInformation = 0x00000400,
            ProcessQueryLimitedInformation = 0x00001000
        }

        /// <summary>
        /// Writes the full image path of the process behind hprocess into lpExeName; on input size
        /// holds the buffer capacity in characters.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern bool QueryFullProcessImageName(IntPtr hprocess, int dwFlags, StringBuilder lpExeName, out int size);

        /// <summary>
        /// Returns IntPtr.Zero when the process cannot be opened, which the caller checks before
        /// querying.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern IntPtr OpenProcess(ProcessAccessFlags dwDesiredAccess, bool bInheritHandle, int dwProcessId);

        /// <summary>
        /// Every handle from OpenProcess must be passed here once, which the finally block in
        /// WaitForProcessTermination ensures.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError=true)]
        private static extern bool CloseHandle(IntPtr hHandle);

        /// <summary>
        /// Built by plain concatenation, so DataPath must already end with a directory separator.
        /// The path is shared by every process using this class, which is what lets them talk to
        /// each other.
        /// </summary>
        private static string IPC_FILE = Welmelio.Common.Settings.SettingsManager.DataPath + "lbupdateripc.dat";

        /// <summary>
        /// Serializes every read and write of IPC_FILE across processes; each access waits on it
        /// and releases it when done.
        /// </summary>
        private Mutex fileMutex;
        /// <summary>
        /// Raises fileWatcher_Changed whenever the IPC file's last-write time changes.
        /// </summary>
        private FileSystemWatcher fileWatcher;

        /// <summary>
        /// Raised when the file holds "Update available".
        /// </summary>
        public event EventHandler UpdateAvailable;
        /// <summary>
        /// Raised when the file holds "Restart self".
        /// </summary>
        public event EventHandler RestartSelf;
        /// <summary>
        /// Raised when the file holds "Go ahead".
        /// </summary>
        public event EventHandler GoAhead;

        /// <summary>
        /// Sets up the shared mutex and IPC file, then starts watching the file. It retries only
        /// when an AbandonedMutexException reaches the outer catch.
        /// </summary>
        public RestartWrapper()
        {
            bool createdNew = false;
            // Create Mutex
            MutexAccessRule rule = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.Synchronize | MutexRights.Modify, AccessControlType.Allow);
            // The rule grants Everyone synchronize and modify rights, so processes under other
            // accounts can wait on and release the same mutex.
            MutexSecurity security = new MutexSecurity();
            security.AddAccessRule(rule);

            // The Global prefix makes the mutex visible across all sessions. createdNew is set but
            // never read, because creating the mutex and opening an existing one behave the same
            // here.
            fileMutex = new Mutex(false, @"Global\0E2DC123-FEB2-4455-807F-1EC8B15AD0A8", out createdNew, security);

            // Wait for mutex to become available
            do
            {
                // The inner catches absorb an abandoned mutex on WaitOne, which still gives this
                // thread ownership, so the file work goes ahead.
                try
                {
                    try
                    {
                        fileMutex.WaitOne();
                    }
                    catch (AbandonedMutexException)
                    { }
                    // Check if IPC file exists
                    try
                    {
                        // The file is only created when missing, so a message already in it
                        // survives a restart of this constructor.
                        if (!File.Exists(IPC_FILE))
                        {
                            FileStream stream = File.Create(IPC_FILE);
                            // The initial "IPC" content is non-empty but matches no message, so
                            // fileWatcher_Changed reads it once and raises nothing.
                            byte[] init = new byte[] { (byte)'I', (byte)'P', (byte)'C' };

                            stream.Write(init, 0, init.Length);
                            stream.Flush();
                            stream.Close();
                            stream.Dispose();
                            stream = null;
                        }

                        // Runs on every construction, so permissions are repaired on an existing
                        // file too; any failure here, or in creating the file, is swallowed.
                        SetFilePermissions();
                    }
                    catch (Exception)
                    { }

                    fileMutex.ReleaseMutex();
                }
                catch (AbandonedMutexException ex)
                {
                    // ReleaseMutex is only valid for the thread that owns the mutex.
                    if (ex.Mutex != null)
                        ex.Mutex.ReleaseMutex();
                    // Repeats the whole wait, create and permission step.
                    continue;
                }
                // Normal exit after one successful pass.
                break;
            }
            while (true);

            // Watches only this one file name in its directory.
            fileWatcher = new FileSystemWatcher(Path.GetDirectoryName(IPC_FILE), Path.GetFileName(IPC_FILE));
            // Only LastWrite changes raise events, so a Signal write triggers the handler but a
            // permission change alone does not.
            fileWatcher.NotifyFilter = NotifyFilters.LastWrite;
            fileWatcher.Changed += new FileSystemEventHandler(fileWatcher_Changed);
            // From here on, changes made by any process, this one included, reach
            // fileWatcher_Changed on a thread-pool thread.
            fileWatcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Stops and releases the watcher so no further events are raised. A new delegate removes
        /// the subscription because delegates compare equal by target and method.
        /// </summary>
        public void Dispose()
        {
            fileWatcher.EnableRaisingEvents = false;
            fileWatcher.Changed -= new FileSystemEventHandler(fileWatcher_Changed);

            fileWatcher.Dispose();
        }

        /// <summary>
        /// Replaces the file content with "Update available" while holding the mutex. Watchers then
        /// raise UpdateAvailable.
        /// </summary>
        public void SignalUpdateAvailable()
        {
            // Signal Service to update
            // Write to file
            try
            {
                try
                {
                    // Holding the mutex keeps readers from seeing the file between the truncate
                    // and the write.
                    fileMutex.WaitOne();
                }
                catch (AbandonedMutexException)
                { }

                try
                {
                    byte[] data = Encoding.ASCII.GetBytes("Update available");

                    // FileMode.Truncate fails if the file is missing; the constructor normally
                    // created it. An I/O failure is swallowed and the signal is simply not sent.
                    FileStream stream = File.Open(IPC_FILE, FileMode.Truncate, FileAccess.Write);

                    stream.Write(data, 0, data.Length);
                    stream.Flush();
                    stream.Close();
                    stream.Dispose();
                    stream = null;
                }
                catch (Exception)
                { }

                // The mutex is released on every path that reaches here, including a failed write.
                fileMutex.ReleaseMutex();
            }
            catch (AbandonedMutexException ex)
            {
                if (ex.Mutex != null)
                    ex.Mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Same pattern as SignalUpdateAvailable, with the message "Restart self", which leads to
        /// RestartSelf.
        /// </summary>
        public void SignalSelfRestart()
        {
            // Signal self to restart
            // Write to file
            try
            {
                try
                {
                    fileMutex.WaitOne();
                }
                catch (AbandonedMutexException)
                { }

                try
                {
                    byte[] data = Encoding.ASCII.GetBytes("Restart self");

                    FileStream stream = File.Open(IPC_FILE, FileMode.Truncate, FileAccess.Write);

                    stream.Write(data, 0, data.Length);
                    stream.Flush();
                    stream.Close();
                    stream.Dispose();
                    stream = null;
                }
                catch (Exception)
                { }

                fileMutex.ReleaseMutex();
            }
            catch (AbandonedMutexException ex)
            {
                if (ex.Mutex != null)
                    ex.Mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Same pattern with "Go ahead", which leads watchers to raise GoAhead.
        /// </summary>
        public void SignalStart()
        {
            // Signal for restart wrapper to start
            // Write to file
            try
            {
                try
                {
                    fileMutex.WaitOne();
                }
                catch (AbandonedMutexException)
                { }

                try
                {
                    byte[] data = Encoding.ASCII.GetBytes("Go ahead");

                    FileStream stream = File.Open(IPC_FILE, FileMode.Truncate, FileAccess.Write);

                    stream.Write(data, 0, data.Length);
                    stream.Flush();
                    stream.Close();
                    stream.Dispose();
                    stream = null;
                }
                catch (Exception)
                { }

                fileMutex.ReleaseMutex();
            }
            catch (AbandonedMutexException ex)
            {
                if (ex.Mutex != null)
                    ex.Mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Blocks until no running process has an executable file name in processNames, checking
        /// once per second. Matching is exact and case-sensitive on the file name with its
        /// extension, such as "app.exe". An empty list returns after the first scan. A process
        /// whose name cannot be read is skipped, so it counts as not running.
        /// </summary>
        public void WaitForProcessTermination(List<string> processNames)
        {
            bool stillRunning = true;
            // Wait for specified processes to exit because of replacement vars will return normally before the processes are really gone.
            while (stillRunning)
            {
                // Takes a fresh snapshot on every pass, so processes that exited drop out and new
                // ones are picked up.
                var processList = System.Diagnostics.Process.GetProcesses();
                List<string> allProcesses = new List<string>();

                foreach (var item in processList)
                {
                    try
                    {
                        item.Refresh();
                        // Before major version 6, the name comes from MainModule. On later
                        // versions it comes from OpenProcess with limited query rights plus
                        // QueryFullProcessImageName, which needs less access.
                        if (Environment.OSVersion.Version.Major < 6)
                        {
                            if (item.MainModule != null)
                                allProcesses.Add(Path.GetFileName(item.MainModule.FileName));
                        }
                        else
                        {
                            // Use QueryFullProcessImageName to get path in vista/7
                            StringBuilder fileNameBuilder = new StringBuilder(1024);
                            // A failed open, for example when access is denied, leaves this
                            // process out of the list.
                            IntPtr handle = OpenProcess(ProcessAccessFlags.ProcessQueryLimitedInformation,false,item.Id);
                            if (handle != IntPtr.Zero)
                            {
                                try
                                {
                                    int capacity = fileNameBuilder.Capacity;
                                    // capacity starts at 1024, the builder's capacity, and the
                                    // call writes the path into the builder. A failed call adds
                                    // nothing.
                                    if (QueryFullProcessImageName(handle,0,fileNameBuilder,out capacity))
                                    {
                                        // Keeps only the file name, for example "C:\x\app.exe"
                                        // becomes "app.exe", to match the form of processNames.
                                        allProcesses.Add(Path.GetFileName(fileNameBuilder.ToString()));
                                    }
                                }
                                finally
                                {
                                    CloseHandle(handle);
                                }
                            }
                        }
                    }
                    catch(Exception)
                    {

                    }
                }

                // Deferred query, evaluated once by Count below.
                var runningProcesses = from p in allProcesses
                                       where processNames.Contains(p)
                                       select p;

                int cnt = runningProcesses.Count();
                if (cnt == 0)
                    stillRunning = false;
                else
                {
                    // Polls once a second until none of the names is left.
                    Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// Copies SolleNix.exe to "lbr_" + fileName in workingPath, writes a batch file next to it
        /// and starts that batch file hidden. The method returns once the batch file has started,
        /// without waiting for it. workingPath must end with a separator, because the paths are
        /// built by concatenation.
        /// </summary>
        public void RunRestartWrapper(string workingPath, string fileName, string serviceName, bool replace, bool delay)
        {
            // Make sure we have a path
            if (!Directory.Exists(workingPath))
                throw new ArgumentException("Path does not exist", workingPath);

            // File to copy
            string restarterExePath = workingPath + @"lbr_" + fileName;
            // Batch file to launch that runs the restarter and deletes it after it has launched.
            string batchFile = restarterExePath + "_wrapper.bat";
            // Build batch file 
            var batchBuilder = new StringBuilder();
            batchBuilder.AppendLine("@echo off");
            // Passes up to eight arguments from the batch file on to the copied executable.
            batchBuilder.AppendLine("\"" + restarterExePath + "\" %1 %2 %3 %4 %5 %6 %7 %8");
            batchBuilder.AppendLine("del \"" + restarterExePath + "\"");
            // Deletes the executable copy after it exits, then %0 deletes the batch file itself.
            batchBuilder.AppendLine("del %0");

            // Copy file
            File.Copy(Welmelio.Common.Settings.SettingsManager.InstallPath + "SolleNix.exe", restarterExePath, true);
            // Overwrites any batch file left from an earlier run. The File.Copy above overwrites
            // the executable copy too.
            File.WriteAllText(batchFile, batchBuilder.ToString());

            ProcessStartInfo ps = new ProcessStartInfo();
            ps.FileName = batchFile;
            // The shell runs the .bat, which needs UseShellExecute; the window stays hidden
            // through WindowStyle.
            ps.UseShellExecute = true;
            ps.CreateNoWindow = true;
            ps.WindowStyle = ProcessWindowStyle.Hidden;

            ps.Arguments = "";

            // delay picks between /delay=60 and /delay=10. Each option ends with a space so the
            // next one can be appended.
            if (delay)
            {
                ps.Arguments += "/delay=60 ";
            }
            else
            {
                ps.Arguments += "/delay=10 ";
            }

            // The /replace option passes the same fileName that was used for the copy's name.
            if (replace)
            {
                ps.Arguments += "/replace=\"" + fileName + "\" ";
            }

            // A non-empty serviceName sends /service, otherwise /exec with fileName. For example,
            // "svc", replace true and delay false give: /delay=10 /replace="f.exe" /service="svc".
            if (!string.IsNullOrEmpty(serviceName))
            {
                ps.Arguments += "/service=\"" + serviceName + "\" ";
            }
            else
            {
                ps.Arguments += "/exec=\"" + fileName + "\" ";
            }

            // Failing to start is logged at error level and not thrown, so the caller cannot tell
            // from here whether the restart began.
            try
            {
                Welmelio.Common.LogSystem.Log.Instance.WriteLine(Welmelio.Common.LogSystem.LogLevel.Verbose, "Startar \"" + ps.FileName + "\" " + ps.Arguments);
                Process.Start(ps);
            }
            catch (Exception ex)
            {
                Welmelio.Common.LogSystem.Log.Instance.WriteLine(Welmelio.Common.LogSystem.LogLevel.Error, "Kunde inte starta omstartsprocess", ex);
            }
        }

        /// <summary>
        /// Reads the IPC file under the mutex and raises the event that matches its trimmed
        /// content. Events are disabled while it runs, so a burst of Changed notifications from one
        /// write leads to one handling pass.
        /// </summary>
        private void fileWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            // The loop below runs only while some event has a subscriber, and retries every 100 ms
            // while the read gives empty text. This covers a file that has been truncated but not
            // yet written, or that could not be read. Non-empty text that matches no message ends
            // the loop without raising anything.
            fileWatcher.EnableRaisingEvents = false;
            EventHandler handler = null;
            string content = "";
            // Check change; only an empty or unreadable file is read again
            while(handler == null && content == "" && (RestartSelf != null || UpdateAvailable != null || GoAhead != null))
            {
                try
                {
                    try
                    {
                        fileMutex.WaitOne();
                    }
                    catch (AbandonedMutexException)
                    { }
                    try
                    {
                        FileStream stream = File.Open(IPC_FILE, FileMode.Open, FileAccess.Read);
                        // The whole file is read at once; its length is the size of a short
                        // message.
                        byte[] raw = new byte[stream.Length];

                        stream.Read(raw, 0, raw.Length);
                        stream.Close();
                        stream.Dispose();
                        stream = null;
                        // Trim removes surrounding whitespace, so a trailing newline still
                        // matches.
                        content = Encoding.ASCII.GetString(raw);
                        content = content.Trim();
                    }
                    catch (Exception)
                    { }

                    fileMutex.ReleaseMutex();
                }
                catch (AbandonedMutexException ex)
                {
                    if (ex.Mutex != null)
                        ex.Mutex.ReleaseMutex();
                }

                // Takes the current subscribers. A matching message whose event has no subscriber
                // leaves handler null and ends the loop without a call.
                if (content == "Update available")
                {
                    handler = UpdateAvailable;
                }
                else if (content == "Restart self")
                {
                    handler = RestartSelf;
                }
                else if (content == "Go ahead")
                {
                    // Signal start for wrapper
                    handler = GoAhead;
                }
                else if (content == "")
                {
                    // Empty content, from a truncated or unreadable file, waits and reads again.
                    Thread.Sleep(100);
                }
            }
            // Process what to do
            if (handler != null)
                handler.Invoke(this, null);

            // Re-enabled only after the handler returns, so a change made while the handler runs
            // may not be seen.
            fileWatcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Makes sure the file's access rules give Administrators full control and give Everyone
        /// read. It rewrites a non-matching rule and saves the security only when something
        /// changed.
        /// </summary>
        private void SetFilePermissions()
        {
            bool administratorFullAccessAllowed = false;
            bool everyoneReadAccessAllowed = false;

            SecurityIdentifier administratorsIdentity = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,null);
            SecurityIdentifier everyoneIdentity = new SecurityIdentifier(WellKnownSidType.WorldSid, null);

            FileSystemAccessRule administratorAllowRule = null;
            FileSystemAccessRule everyoneAllowRule = null;

            // Rules are listed with explicit and inherited entries, and identities are compared as
            // SIDs.
            FileSecurity security = File.GetAccessControl(IPC_FILE);

            // Get each rules for current SID
            foreach (FileSystemAccessRule item in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
            {
                // Check rules mathcing us
                if (item.IdentityReference == administratorsIdentity)
                {
                    // Our rule
                    administratorAllowRule = item;
                    // Allow or deny
                    if ((item.FileSystemRights & FileSystemRights.FullControl) == FileSystemRights.FullControl)
                    {
                        administratorFullAccessAllowed = true;
                    }
                }
                else if (item.IdentityReference == everyoneIdentity)
                {
                    // Our rule
                    everyoneAllowRule = item;
                    // Allow or deny
                    if ((item.FileSystemRights & ~FileSystemRights.Synchronize) == FileSystemRights.Read)
                    {
                        // Synchronize is masked out, so a rule of exactly Read, or Read plus
                        // Synchronize, counts as read access. A wider right such as Modify does
                        // not.
                        everyoneReadAccessAllowed = true;
                    }
                }
            }

            // When a SID has several rules, the last one seen is the one replaced below, while the
            // flags are set if any of its rules qualifies.
            bool changed = false;

            if (!administratorFullAccessAllowed)
            {

                // A missing rule is added. An unsuitable one is removed and replaced with exactly
                // FullControl.
                if (administratorAllowRule == null)
                {
                    security.AddAccessRule(new FileSystemAccessRule(administratorsIdentity, FileSystemRights.FullControl, AccessControlType.Allow));
                }
                else
                {
                    // The existing rule is removed before the new one is added, so the identity
                    // ends with the intended rights instead of a merge with the old ones.
                    security.RemoveAccessRule(administratorAllowRule);
                    security.AddAccessRule(new FileSystemAccessRule(administratorsIdentity, FileSystemRights.FullControl, AccessControlType.Allow));
                }
                changed = true;
            }

            if (!everyoneReadAccessAllowed)
            {
                if (everyoneAllowRule == null)
                {
                    security.AddAccessRule(new FileSystemAccessRule(everyoneIdentity, FileSystemRights.Read, AccessControlType.Allow));
                }
                else
                {
                    security.RemoveAccessRule(everyoneAllowRule);
                    security.AddAccessRule(new FileSystemAccessRule(everyoneIdentity, FileSystemRights.Read, AccessControlType.Allow));
                }
                changed = true;
            }

            // Writing the ACL only on change avoids a needless write on each construction.
            if (changed)
                File.SetAccessControl(IPC_FILE, security);
        }
    }
}
