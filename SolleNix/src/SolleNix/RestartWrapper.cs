/*
 * Lets several processes signal each other through one shared file in the data directory. A
 * machine-wide named mutex makes sure only one process reads or writes that file at a time.
 * Constructing the wrapper creates the file if needed, sets its permissions and starts a
 * FileSystemWatcher on it. SignalUpdateAvailable, SignalSelfRestart and SignalStart each overwrite
 * the file with a fixed text; every instance's watcher then reads the text and raises the matching
 * event. WaitForProcessTermination polls running processes by executable name. RunRestartWrapper
 * copies the installed executable, writes a batch file that runs the copy and then deletes both,
 * and starts it with delay, replace and service or exec arguments.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace SolleNix
{
    public class RestartWrapper : IDisposable
    {
        /// <summary>
        /// One file shared by every instance, in this process and others: the data directory path
        /// followed by a fixed file name.
        /// </summary>
        private static string IPC_FILE = Welmelio.Common.Settings.SettingsManager.DataPath + "lbupdateripc.dat";
        /// <summary>
        /// Global named mutex that serialises every read and write of IPC_FILE across processes and
        /// sessions.
        /// </summary>
        private System.Threading.Mutex fileMutex;
        private System.IO.FileSystemWatcher fileWatcher;

        [Flags]
        private enum ProcessAccessFlags : uint
        {
            // https://docs.microsoft.com/en-us/windows/win32/procthread/process-security-and-access-rights
            ProcessQueryInformation = 0x00000400, // required for QueryFullProcessImageName
            ProcessQueryLimitedInformation = 0x00001000 // required for QueryFullProcessImageName for procesess that run with higher integrity level
        }

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern bool QueryFullProcessImageName(IntPtr hprocess, int dwFlags, System.Text.StringBuilder lpExeName, out int size);

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern IntPtr OpenProcess(ProcessAccessFlags dwDesiredAccess, bool bInheritHandle, int dwProcessId);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hHandle);

        /// <summary>
        /// Raised on the watcher's callback thread, not on the thread that created the wrapper.
        /// </summary>
        public event EventHandler? UpdateAvailable;
        public event EventHandler? RestartSelf;
        public event EventHandler? GoAhead;

        /// <exception cref="System.IO.DirectoryNotFoundException"/>
        /// <exception cref="System.UnauthorizedAccessException"/>
        /// <exception cref="System.IO.IOException"/>
        /// <exception cref="NotSupportedException"/>
        public RestartWrapper()
        {
            bool createdNew = false;

            // Everyone is given Synchronize and Modify, so processes running under other accounts
            // can wait on and release the same mutex.
            MutexAccessRule rule = new MutexAccessRule(
                new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                MutexRights.Synchronize | MutexRights.Modify, AccessControlType.Allow);

            MutexSecurity mSec = new MutexSecurity();
            mSec.AddAccessRule(rule);

            // instantiate mutex using GUID to avoid name and namespace clashes
            fileMutex = new Mutex(false, "Global\\0E2DC123-FEB2-4455-807F-1EC8B15AD0A8", out createdNew, mSec);
            // The loop repeats only if an AbandonedMutexException reaches the outer catch. A
            // normal pass ends at the break.
            while (true)
            {
                try
                {
                    try
                    {
                        // A wait that ends because the mutex was abandoned still acquires it, so
                        // the exception is ignored and the thread carries on as owner.
                        fileMutex.WaitOne();
                    }
                    catch (AbandonedMutexException)
                    {
                    }
                    try
                    {
                        // The file is created only once, with a short non-empty marker, so every
                        // watcher has an existing file to observe.
                        if (!File.Exists(IPC_FILE))
                        {
                            FileStream fs = File.Create(IPC_FILE);
                            fs.Write(new byte[] { 0x49, 0x50, 0x43 }, 0, 3);
                            fs.Flush();
                            fs.Close();
                            fs.Dispose();
                            fs = null;
                        }

                        // Runs on every construction, so an existing file also gets the required
                        // rights. Any failure here, such as a missing directory or denied access,
                        // is swallowed and construction continues.
                        SetFilePermissions();
                    }
                    catch (Exception)
                    {
                    }
                    // Released whether or not the file work succeeded, since the inner catch
                    // swallows every error.
                    fileMutex.ReleaseMutex();
                    break;
                }
                catch (System.Threading.AbandonedMutexException abandonedMutexException)
                {
                    if (abandonedMutexException.Mutex is not null) abandonedMutexException.Mutex.ReleaseMutex();
                }
            }

            // Watches only this one file name and only last-write changes. Each Signal method
            // causes such a change by rewriting the file.
            fileWatcher = new FileSystemWatcher(Path.GetDirectoryName(IPC_FILE)!, Path.GetFileName(IPC_FILE));
            fileWatcher.NotifyFilter = NotifyFilters.LastWrite;
            fileWatcher.Changed += fileWatcher_Changed;
            fileWatcher.EnableRaisingEvents = true;
        }

        public void Dispose()
        {
            // Raising is switched off before the handler is detached, so no handler starts while
            // the watcher is being disposed.
            fileWatcher.EnableRaisingEvents = false;
            fileWatcher.Changed -= fileWatcher_Changed;
            fileWatcher.Dispose();
        }

        /// <summary>
        /// Writes the text that makes the watching instances raise UpdateAvailable. The three
        /// Signal methods differ only in the text they write.
        /// </summary>
        public void SignalUpdateAvailable()
        {
            try
            {
                try
                {
                    fileMutex.WaitOne();
                }
                catch (AbandonedMutexException)
                {
                }
                try
                {
                    byte[] data = Encoding.ASCII.GetBytes("Update available");

                    // Truncate followed by a write replaces the whole content, so a reader never
                    // sees a new message appended to an old one. Errors such as a missing file
                    // leave the content as it was and are swallowed.
                    FileStream fs = File.Open(IPC_FILE, FileMode.Truncate, FileAccess.Write);
                    fs.Write(data, 0, data.Length);
                    fs.Flush();
                    fs.Close();
                    fs.Dispose();
                }
                catch (Exception)
                {
                }
                // Released only after the stream is closed, so the next holder of the mutex reads
                // the complete text.
                fileMutex.ReleaseMutex();
            }
            catch (AbandonedMutexException abandonedMutexException)
            {
                if (abandonedMutexException.Mutex is not null) abandonedMutexException.Mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Same steps as SignalUpdateAvailable, with the text that selects RestartSelf.
        /// </summary>
        public void SignalSelfRestart()
        {
            try
            {
                try
                {
                    fileMutex.WaitOne();
                }
                catch (AbandonedMutexException)
                {
                }
                try
                {
                    byte[] data = Encoding.ASCII.GetBytes("Restart self");

                    FileStream fs = File.Open(IPC_FILE, FileMode.Truncate, FileAccess.Write);
                    fs.Write(data, 0, data.Length);
                    fs.Flush();
                    fs.Close();
                    fs.Dispose();
                }
                catch (Exception)
                {
                }
                fileMutex.ReleaseMutex();
            }
            catch (AbandonedMutexException abandonedMutexException)
            {
                if (abandonedMutexException.Mutex is not null) abandonedMutexException.Mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Same steps again, with the text that selects GoAhead.
        /// </summary>
        public void SignalStart()
        {
            try
            {
                try
                {
                    fileMutex.WaitOne();
                }
                catch (AbandonedMutexException)
                {
                }
                try
                {
                    byte[] data = Encoding.ASCII.GetBytes("Go ahead");

                    FileStream fs = File.Open(IPC_FILE, FileMode.Truncate, FileAccess.Write);
                    fs.Write(data, 0, data.Length);
                    fs.Flush();
                    fs.Close();
                    fs.Dispose();
                }
                catch (Exception)
                {
                }
                fileMutex.ReleaseMutex();
            }
            catch (AbandonedMutexException abandonedMutexException)
            {
                if (abandonedMutexException.Mutex is not null) abandonedMutexException.Mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Blocks the caller, checking once a second, until no running process has an executable
        /// file name listed in processNames. Names are compared exactly, case included: a list
        /// holding app.exe does not match App.exe.
        /// </summary>
        public void WaitForProcessTermination(List<string> processNames)
        {
            bool wait = true;
            while (wait)
            {
                Process[] processes = Process.GetProcesses();
                List<string> fileNames = new List<string>();

                foreach (Process process in processes)
                {
                    // A process that exits or denies access during the scan lands in the empty
                    // catch and is never counted as running.
                    try
                    {
                        process.Refresh();

                        // A major version below 6 uses MainModule. Newer systems query the image
                        // name through a handle with limited query rights, which also works for
                        // processes at a higher integrity level.
                        if (Environment.OSVersion.Version.Major < 6) // if os is older than windows vista
                        {
                            if (process.MainModule is not null) fileNames.Add(Path.GetFileName(process.MainModule.FileName));
                        }
                        else
                        {
                            // windows vista or newer
                            StringBuilder buffer = new StringBuilder(1024);
                            IntPtr hprocess = OpenProcess(ProcessAccessFlags.ProcessQueryLimitedInformation, false, process.Id);
                            if (hprocess != IntPtr.Zero)
                            {
                                try
                                {
                                    // size starts at the buffer capacity of 1024 characters. A
                                    // longer path makes the call fail, and that process is
                                    // skipped.
                                    int size = buffer.Capacity;
                                    if (QueryFullProcessImageName(hprocess, 0, buffer, out size))
                                    {
                                        fileNames.Add(Path.GetFileName(buffer.ToString()));
                                    }
                                }
                                finally
                                {
                                    // Closed in finally, so a failing query still releases the
                                    // handle.
                                    CloseHandle(hprocess);
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                // count is zero once none of the collected names appears in processNames, and that
                // ends the loop.
                int count = (from p in fileNames where processNames.Contains(p) select p).Count();
                if (count == 0)
                {
                    wait = false;
                }
                else
                {
                    Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// Throws ArgumentException when workingPath does not exist. workingPath is joined to file
        /// names by plain concatenation, so it must end with a separator.
        /// </summary>
        public void RunRestartWrapper(string workingPath, string fileName, string serviceName, bool replace, bool delay)
        {
            if (!Directory.Exists(workingPath))
            {
                throw new ArgumentException("Path does not exist", workingPath);
            }

            // For example, workingPath C:\w\ and fileName x.exe give the copy C:\w\lbr_x.exe and
            // the batch file C:\w\lbr_x.exe_wrapper.bat.
            string LBRCopy = workingPath + "lbr_" + fileName;
            string BatFile = LBRCopy + "_wrapper.bat";

            StringBuilder builder = new StringBuilder();
            builder.AppendLine("@echo off");
            // The batch runs the copy with up to eight of its own arguments, then deletes the copy
            // and finally itself through %0, so both files are gone once the copy exits.
            builder.AppendLine("\"" + LBRCopy + "\" %1 %2 %3 %4 %5 %6 %7 %8");
            builder.AppendLine("del \"" + LBRCopy + "\"");
            builder.AppendLine("del %0");

            // The copy runs instead of the installed executable, so the installed file is not held
            // open by that process. An existing copy is overwritten.
            File.Copy(Welmelio.Common.Settings.SettingsManager.InstallPath + "SolleNix.exe", LBRCopy, true);
            File.WriteAllText(BatFile, builder.ToString());

            ProcessStartInfo proc = new ProcessStartInfo();
            proc.FileName = BatFile;
            proc.UseShellExecute = true;
            proc.CreateNoWindow = true;
            proc.WindowStyle = ProcessWindowStyle.Hidden;
            proc.Arguments = "";
            // delay selects /delay=60, otherwise /delay=10. The values are passed on to the copy
            // unchanged.
            if (delay)
            {
                proc.Arguments += "/delay=60 ";
            }
            else
            {
                proc.Arguments += "/delay=10 ";
            }
            if (replace)
            {
                proc.Arguments += "/replace=\"" + fileName + "\" ";
            }
            // A service name takes precedence: when set, only /service is passed, with quotes
            // removed so the name cannot end the quoted argument early. Otherwise /exec names
            // fileName.
            if (!String.IsNullOrEmpty(serviceName))
            {
                proc.Arguments += "/service=\"" + serviceName.Replace("\"", "") + "\" ";
            }
            else
            {
                proc.Arguments += "/exec=\"" + fileName + "\" ";
            }

            try
            {
                Welmelio.Common.LogSystem.Log.Instance.WriteLine(Welmelio.Common.LogSystem.LogLevel.Debug, "Startar \"" + proc.FileName + "\" " + proc.Arguments);
                // A failed start is only logged at warning level, and the method returns normally.
                Process.Start(proc);
            }
            catch (Exception ex)
            {
                Welmelio.Common.LogSystem.Log.Instance.WriteLine(Welmelio.Common.LogSystem.LogLevel.Warning, "Kunde inte starta omstartsprocess", ex);
            }
        }

        /// <summary>
        /// Watcher events stay off while a change is handled, so a write made during handling does
        /// not start a second pass. They are switched back on at the end.
        /// </summary>
        private void fileWatcher_Changed(object? sender, FileSystemEventArgs e)
        {
            fileWatcher.EnableRaisingEvents = false;
            // Runs only while at least one event has a handler. An empty or unreadable file is
            // read again, for example when the read overlaps a writer's truncate. The loop ends
            // once a known text raises its event or any other non-empty text is found.
            while (RestartSelf is not null || UpdateAvailable is not null || GoAhead is not null)
            {
                string content = "";
                try
                {
                    try
                    {
                        fileMutex.WaitOne();
                    }
                    catch (AbandonedMutexException)
                    {
                    }
                    try
                    {
                        FileStream fs = File.Open(IPC_FILE, FileMode.Open, FileAccess.Read);

                        // The whole file is read in one call. Trim removes surrounding whitespace
                        // before the exact comparisons below.
                        byte[] data = new byte[fs.Length];
                        fs.Read(data, 0, data.Length);
                        fs.Close();
                        fs.Dispose();

                        content = Encoding.ASCII.GetString(data).Trim();
                    }
                    catch (Exception)
                    {
                    }
                    // Released before any handler runs, so a handler that signals in turn can take
                    // the mutex.
                    fileMutex.ReleaseMutex();
                }
                catch (AbandonedMutexException abandonedMutexException)
                {
                    if (abandonedMutexException.Mutex is not null) abandonedMutexException.Mutex.ReleaseMutex();
                }

                EventHandler? eh = null;
                if (content == "Update available")
                {
                    eh = UpdateAvailable;
                }
                else if (content == "Restart self")
                {
                    eh = RestartSelf;
                }
                else if (content == "Go ahead")
                {
                    eh = GoAhead;
                }

                if (eh is not null)
                {
                    // Handlers receive null as the EventArgs. They run while the watcher is still
                    // off, so a slow handler delays notice of later signals.
                    eh(this, null!);
                    break;
                }
                else if (content != "")
                {
                    // Known text whose event has no handler also ends up here, so the loop stops
                    // without raising anything.
                    break;
                }
                // An empty or unreadable file is polled again after 100 ms.
                Thread.Sleep(100);
            }
            fileWatcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Makes sure Administrators have full control and Everyone has read on the signal file.
        /// The access list is written back only if a rule had to change.
        /// </summary>
        private void SetFilePermissions()
        {
            bool adminsFull = false;
            bool everyoneRead = false;

            SecurityIdentifier adminsSid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            SecurityIdentifier everyoneSid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);

            // file permissions
            FileSystemAccessRule? adminsRule = null;
            FileSystemAccessRule? everyoneRule = null;
            FileSecurity security = File.GetAccessControl(IPC_FILE);
            // Explicit and inherited rules are both listed, as SIDs, so they can be compared with
            // the two SIDs above.
            foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
            {
                if (rule.IdentityReference == adminsSid)
                {
                    adminsRule = rule;
                    if ((rule.FileSystemRights & FileSystemRights.FullControl) == FileSystemRights.FullControl)
                    {
                        adminsFull = true;
                    }
                }
                else if (rule.IdentityReference == everyoneSid)
                {
                    everyoneRule = rule;
                    // Synchronize is ignored, so Read plus Synchronize counts as plain read. Read
                    // plus Write does not, and that rule is replaced by a read-only one.
                    if ((rule.FileSystemRights & ~FileSystemRights.Synchronize) == FileSystemRights.Read)
                    {
                        everyoneRead = true;
                    }
                }
            }

            bool changed = false;
            // When Administrators lack full control, any rule found for them is removed and a
            // full-control allow rule is added.
            if (adminsFull == false)
            { // not all right set, so remove current (that is not enough) and put new right
                if (adminsRule is null)
                {
                    security.AddAccessRule(new FileSystemAccessRule(adminsSid, FileSystemRights.FullControl, AccessControlType.Allow));
                }
                else
                {
                    security.RemoveAccessRule(adminsRule);

                    security.AddAccessRule(new FileSystemAccessRule(adminsSid, FileSystemRights.FullControl, AccessControlType.Allow));
                }
                changed = true;
            }
            if (everyoneRead == false)
            { // not all right set, so remove current (that is not enough) and put new right
                if (everyoneRule is null)
                {
                    security.AddAccessRule(new FileSystemAccessRule(everyoneSid, FileSystemRights.Read, AccessControlType.Allow));
                }
                else
                {
                    security.RemoveAccessRule(everyoneRule);

                    security.AddAccessRule(new FileSystemAccessRule(everyoneSid, FileSystemRights.Read, AccessControlType.Allow));
                }
                changed = true;
            }
            // Changing the access list needs permission to alter it. Any failure reaches the
            // caller, and the constructor swallows it.
            if (changed) File.SetAccessControl(IPC_FILE, security);
        }
    }
}
