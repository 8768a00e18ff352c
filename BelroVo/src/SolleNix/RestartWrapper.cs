/*
 * Coordinates restarts and updates across processes through one shared signal file, guarded by a
 * machine-wide named mutex. RestartWrapper creates the file with fixed permissions, writes one of
 * three text commands into it, and watches it, so a write from any process raises UpdateAvailable,
 * RestartSelf or GoAhead in each process whose wrapper is watching. RunRestartWrapper launches a
 * temporary copy of SolleNix.exe through a self-deleting batch file. Restarter blocks in Run until
 * a GoAhead signal arrives, waits its delay, can copy a file into the install folder, and then
 * starts either a service or a program.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Welmelio.Common.LogSystem;
using Welmelio.Common.Settings;
using Microsoft.Win32;

namespace SolleNix
{
	internal class Restarter
	{
		/// <summary>
		/// Created in the constructor, so its watcher is listening before Run starts polling
		/// goAhead.
		/// </summary>
		private readonly RestartWrapper restartWrapper;
		/// <summary>
		/// Set only by the GoAhead event and never cleared; Run polls it once a second.
		/// </summary>
		private bool goAhead;
		public String Replace;
		public String Execute;
        public String ServiceName;
        /// <summary>
        /// Seconds to wait after the go-ahead. It is multiplied by 1000 for Thread.Sleep, so 60
        /// gives a one-minute pause.
        /// </summary>
        public int Delay;
		
        public Restarter()
		{
			restartWrapper = new RestartWrapper();
			restartWrapper.GoAhead += restartWrapper_GoAhead;
		}

		private void restartWrapper_GoAhead(object sender, EventArgs e)
		{
			goAhead = true;
		}

		/// <summary>
		/// Accepts a name only if it is relative, contains no invalid path characters and has no
		/// '..' segment; null or empty passes. For example, 'bin/app.exe' passes, while
		/// '..\app.exe' and 'C:\app.exe' fail. Both separator characters are split on.
		/// </summary>
		private static bool StaysInFolder(string name)
		{
			if (string.IsNullOrEmpty(name))
			{
				return true;
			}
			if (name.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || Path.IsPathRooted(name))
			{
				return false;
			}
			foreach (string part in name.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
			{
				if (part == "..")
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Waits for the signal, sleeps Delay seconds, optionally copies Replace, then starts
		/// ServiceName if it is set and otherwise Execute. A name that fails StaysInFolder throws
		/// ArgumentException before its own step acts.
		/// </summary>
		public void Run()
		{
			// The flag is set from the watcher thread when the signal file reads 'Go ahead'.
			while (!goAhead)
			{
				Thread.Sleep(1000);
			}
            
            Thread.Sleep(Delay * 1000);
            
			if (!string.IsNullOrEmpty(Replace))
			{
				if (!StaysInFolder(Replace))
				{
					throw new ArgumentException("Invalid file name", "Replace");
				}
				// The source folder is the directory of the running assembly. CodeBase is a file
				// URI, so its path is unescaped (for example %20 becomes a space) before
				// GetDirectoryName is applied.
				UriBuilder uri = new UriBuilder(System.Reflection.Assembly.GetExecutingAssembly().CodeBase);
				string sourcePath = Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
				String destPath = SettingsManager.InstallPath;
				// The destination is InstallPath with Replace appended directly, and any existing
				// file is overwritten. Both sides use the same relative name, so 'bin/app.exe' is
				// copied between matching subfolders.
				File.Copy(sourcePath  + Path.DirectorySeparatorChar + Replace, destPath + Replace, true);
			}

            // A service name takes precedence; when it is set, Execute is neither checked nor
            // started.
            if (!String.IsNullOrEmpty(ServiceName))
            {
                // Any exception from Start propagates to the caller of Run.
                var service = new System.ServiceProcess.ServiceController(ServiceName);
                service.Start();
                service.Close();
            }
            else
            {
                if (!StaysInFolder(Execute))
                {
                    throw new ArgumentException("Invalid file name", "Execute");
                }
                // Execute is appended directly to InstallPath and started through the shell.
                Process.Start(SettingsManager.InstallPath + Execute);
            }
		}
	}

    public class RestartWrapper : IDisposable
    {
        [Flags]
        private enum ProcessAccessFlags : uint
        {
            ProcessQueryInformation = 0x0400,
            ProcessQueryLimitedInformation = 0x1000
        }

        /// <summary>
        /// Returns the full image path of a process. size goes in as the buffer capacity in
        /// characters and comes back as the length written.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern bool QueryFullProcessImageName(
            [In] IntPtr hprocess,
            [In] int dwFlags,
            [Out] StringBuilder lpExeName,
            out int size);

        /// <summary>
        /// Returns IntPtr.Zero when the process cannot be opened; every non-zero handle has to be
        /// passed to CloseHandle.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern IntPtr OpenProcess(
            ProcessAccessFlags dwDesiredAccess,
            [MarshalAs(UnmanagedType.Bool)] bool bInheritHandle,
            int dwProcessId);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool CloseHandle(IntPtr hHandle);

        /// <summary>
        /// Signal file shared by all processes. It holds either the creation text 'IPC' or the last
        /// command written, and every access below happens while fileMutex is held.
        /// </summary>
        private static String IPC_FILE = SettingsManager.DataPath + "lbupdateripc.dat";
        /// <summary>
        /// Machine-wide named mutex that serializes access to IPC_FILE across processes.
        /// </summary>
        private Mutex fileMutex;
        /// <summary>
        /// Calls fileWatcher_Changed on a thread-pool thread whenever the file's last-write time
        /// changes.
        /// </summary>
        private FileSystemWatcher fileWatcher;

        /// <summary>
        /// The three events are raised from the watcher thread with null EventArgs, and only in a
        /// process that has a handler attached.
        /// </summary>
        public event EventHandler UpdateAvailable;
        public event EventHandler RestartSelf;
        public event EventHandler GoAhead;

	    /// <summary>
	    /// Opens or creates the global mutex, makes sure the signal file exists with the expected
	    /// permissions, and only then starts watching the file.
	    /// </summary>
	    public RestartWrapper()
	    {
            bool createdNew;
            var mutexSec = new MutexSecurity();
            // Everyone gets Synchronize and Modify so processes under other accounts can wait on
            // and release the mutex; the Global\ prefix makes the name visible across sessions.
            var rule = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.Synchronize | MutexRights.Modify, AccessControlType.Allow);
            mutexSec.AddAccessRule(rule);
            // The security descriptor takes effect only when this call creates the mutex; an
            // existing mutex keeps its own.
            fileMutex = new Mutex(false, @"Global\0E2DC123-FEB2-4455-807F-1EC8B15AD0A8", out createdNew, mutexSec);

			// The loop repeats only when an AbandonedMutexException escapes to the outer catch;
			// otherwise it runs once and breaks.
			while (true)
			{
				try
				{
					try
					{
						// An abandoned mutex still passes ownership to this thread, so the
						// exception is ignored and the work proceeds.
						fileMutex.WaitOne();
					}
					catch (AbandonedMutexException)
					{
					}
                    try
                    {
                        // The file is created only once. Its text 'IPC' matches none of the three
                        // commands, so a watcher that reads it raises no event.
                        if (!File.Exists(IPC_FILE))
                        {
                            FileStream stream = File.Create(IPC_FILE);
                            stream.Write(new[] { (byte)'I', (byte)'P', (byte)'C' }, 0, 3);
                            stream.Flush();
                            stream.Close();
                            stream.Dispose();
                            stream = null;
                        }
                        // This runs on every construction, not only after creation, so changed
                        // permissions are set again. Any failure here is swallowed together with
                        // creation errors.
                        SetFilePermissions();
                    }
					catch (Exception)
					{
					}
					// Reached on every path out of the inner work, because all of its exceptions
					// are caught.
					fileMutex.ReleaseMutex();
				}
				catch (AbandonedMutexException ex)
				{
					// An abandoned mutex means this thread owns it, so it is released before the
					// retry.
					if (ex.Mutex != null)
					{
						ex.Mutex.ReleaseMutex();
					}
				    continue;
				}
				break;
			}
            // Watches only this one file name, and only for last-write changes.
            fileWatcher = new FileSystemWatcher(Path.GetDirectoryName(IPC_FILE), Path.GetFileName(IPC_FILE));
            fileWatcher.NotifyFilter = NotifyFilters.LastWrite;
            fileWatcher.Changed += fileWatcher_Changed;
            fileWatcher.EnableRaisingEvents = true;
		}

        /// <summary>
        /// Stops the watcher and unhooks its handler, so this instance raises no further signal
        /// events.
        /// </summary>
        public void Dispose()
        {
            fileWatcher.EnableRaisingEvents = false;
            fileWatcher.Changed -= fileWatcher_Changed;
            fileWatcher.Dispose();
        }

	    /// <summary>
	    /// Replaces the file's contents with 'Update available' while holding the mutex. Watchers
	    /// in all processes, this one included, then read it and raise UpdateAvailable. Write
	    /// errors are swallowed.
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
                    // Truncate empties the file first, so the command replaces the previous one
                    // rather than being appended. A reader holding the mutex never sees the
                    // emptied state.
                    FileStream stream = File.Open(IPC_FILE, FileMode.Truncate, FileAccess.Write);
                    stream.Write(data, 0, data.Length);
                    stream.Flush();
                    stream.Close();
                    stream.Dispose();
                }
                catch (Exception)
                {
                }
                fileMutex.ReleaseMutex();
            }
            catch (AbandonedMutexException ex)
            {
                if (ex.Mutex != null)
                {
                    ex.Mutex.ReleaseMutex();
                }
            }
	    }

        /// <summary>
        /// Same pattern as SignalUpdateAvailable, writing 'Restart self' so watchers raise
        /// RestartSelf.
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
                    FileStream stream = File.Open(IPC_FILE, FileMode.Truncate, FileAccess.Write);
                    stream.Write(data, 0, data.Length);
                    stream.Flush();
                    stream.Close();
                    stream.Dispose();
                }
                catch (Exception)
                {
                }
                fileMutex.ReleaseMutex();
            }
            catch (AbandonedMutexException ex)
            {
                if (ex.Mutex != null)
                {
                    ex.Mutex.ReleaseMutex();
                }
            }
        }

	    /// <summary>
	    /// Same pattern, writing 'Go ahead' so watchers raise GoAhead, which is the signal
	    /// Restarter.Run waits for.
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
                    FileStream stream = File.Open(IPC_FILE, FileMode.Truncate, FileAccess.Write);
                    stream.Write(data, 0, data.Length);
                    stream.Flush();
                    stream.Close();
                    stream.Dispose();
                }
                catch (Exception)
                {
                }
                fileMutex.ReleaseMutex();
            }
            catch (AbandonedMutexException ex)
            {
                if (ex.Mutex != null)
                {
                    ex.Mutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Blocks until no running process has an executable file name in processNames, checking
        /// once a second. Names are compared exactly and case-sensitively, for example 'App.exe'.
        /// An empty list returns after the first scan.
        /// </summary>
        public void WaitForProcessTermination(List<String> processNames)
        {
            bool wait = true;
            while (wait)
            {
                Process[] processes = Process.GetProcesses();
                List<string> processList = new List<string>();
                foreach (Process process in processes)
                {
                    try
                    {
                        // A process that exits or denies access while being read throws and is
                        // skipped, so it counts as not running.
                        process.Refresh();
                        // Before major version 6 the main module is read directly; later versions
                        // open the process with only the limited-information right and ask for its
                        // image path.
                        if (Environment.OSVersion.Version.Major < 6)
                        {
                            // Xp och 2003 Server
                            if (process.MainModule != null)
                            {
                                processList.Add(Path.GetFileName(process.MainModule.FileName));
                            }
                        }
                        else
                        {
                            // A 1024-character buffer; its capacity is passed in as the size.
                            var sb = new StringBuilder(1024);
                            IntPtr processHandle = OpenProcess(ProcessAccessFlags.ProcessQueryLimitedInformation, false, process.Id);
                            if (processHandle != IntPtr.Zero)
                            {
                                try
                                {
                                    int size = sb.Capacity;
                                    if (QueryFullProcessImageName(processHandle, 0, sb, out size))
                                    {
                                        processList.Add(Path.GetFileName(sb.ToString()));
                                    }
                                }
                                finally
                                {
                                    // The handle is closed even when the query fails.
                                    CloseHandle(processHandle);
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                // Only the names that were collected are checked, so a process whose name could
                // not be read never keeps the wait going.
                if (processList.Where(p => processNames.Contains(p)).Count() == 0)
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
        /// Copies SolleNix.exe into workingPath with an 'lbr_' prefix, writes a batch file that
        /// runs that copy with the given arguments and then deletes both, and starts the batch
        /// hidden. Paths are joined by plain concatenation, so workingPath needs a trailing
        /// separator. With 'C:\W\' and 'App.exe', the copy is 'C:\W\lbr_App.exe' and the batch is
        /// 'C:\W\lbr_App.exe_wrapper.bat'.
        /// </summary>
        public void RunRestartWrapper(String workingPath, String fileName, String serviceName, bool replace, bool delay)
        {
            if (!Directory.Exists(workingPath))
            {
                throw new ArgumentException("Path does not exist", workingPath);
            }
            // Same rule as StaysInFolder: empty passes, while rooted names and names with '..'
            // segments fail.
            if (!IsRelativeFileName(fileName))
            {
                throw new ArgumentException("Invalid file name", "fileName");
            }

            var restarterExePath = workingPath + "lbr_" + fileName;
            var wrapperFilePath = restarterExePath + "_wrapper.bat";
            var sb = new StringBuilder();

            sb.AppendLine(@"@echo off");
            // Forwards up to eight arguments. The flags built below are at most three, and each
            // quoted value counts as one argument.
            sb.AppendLine("\"" + restarterExePath + "\" %1 %2 %3 %4 %5 %6 %7 %8");
            sb.AppendLine("del \"" + restarterExePath + "\"");
            // %0 is the batch file's own path, so the batch deletes itself last.
            sb.AppendLine("del %0");
            // Overwrites an existing copy at the same path.
            System.IO.File.Copy(SettingsManager.InstallPath + "SolleNix.exe", restarterExePath, true);
            System.IO.File.WriteAllText(wrapperFilePath, sb.ToString());

            var startInfo = new ProcessStartInfo();
            startInfo.FileName = wrapperFilePath;
            startInfo.UseShellExecute = true;
            // Shell execute runs the .bat through its file association, with the window hidden.
            startInfo.CreateNoWindow = true;
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            startInfo.Arguments = "";
            // The /delay value is in seconds: 60 when delay is requested, otherwise 10.
            if (delay)
            {
                startInfo.Arguments += "/delay=60 ";
            }
            else
            {
                startInfo.Arguments += "/delay=10 ";
            }
            if (replace)
            {
                // The replace and exec values are the same fileName, so the file that is replaced
                // is also the one that gets started.
                startInfo.Arguments += "/replace=\"" + fileName + "\" ";
            }
            if (!string.IsNullOrEmpty(serviceName))
            {
                // Quotes are stripped from the service name so it stays a single quoted argument.
                // Only one of /service and /exec is ever passed.
                startInfo.Arguments += "/service=\"" + serviceName.Replace("\"", "") + "\" ";
            }
            else
            {
                startInfo.Arguments += "/exec=\"" + fileName + "\" ";
            }

            // Start failures are logged as a warning and not rethrown.
            try
            {
                Log.Instance.WriteLine(LogLevel.Debug, "Startar \"" + startInfo.FileName + "\" " + startInfo.Arguments);
                Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                Log.Instance.WriteLine(LogLevel.Warning, "Kunde inte starta omstartsprocess", ex);
            }
        }

        /// <summary>
        /// Reads the signal file and raises the event that matches its text. Raising is turned off
        /// while this runs, so writes made during handling start no new call. An empty read,
        /// including a failed one, is retried every 100 ms, while unknown text such as 'IPC' ends
        /// the loop with no event.
        /// </summary>
        private void fileWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            fileWatcher.EnableRaisingEvents = false;
            EventHandler handler = null;
            String content;
            do
            {
                // With no subscribers, the file is not read at all.
                if (RestartSelf == null && UpdateAvailable == null && GoAhead == null)
                {
                    break;
                }
                content = "";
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
                        FileStream stream = File.Open(IPC_FILE, FileMode.Open, FileAccess.Read);
                        var data = new byte[stream.Length];
                        stream.Read(data, 0, data.Length);
                        stream.Close();
                        stream.Dispose();
                        // Trimmed so surrounding whitespace or newlines do not prevent a match.
                        content = Encoding.ASCII.GetString(data).Trim();
                    }
                    catch (Exception)
                    {
                    }
                    fileMutex.ReleaseMutex();
                }
                catch (AbandonedMutexException ex)
                {
                    if (ex.Mutex != null)
                    {
                        ex.Mutex.ReleaseMutex();
                    }
                }
                handler = null;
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
                    handler = GoAhead;
                }
                else if (content == "")
                {
                    // Empty content means the read failed or found nothing, so wait and read
                    // again.
                    Thread.Sleep(100);
                }
            } while (handler == null && content == "");
            if (handler != null)
            {
                // The handler runs after the mutex has been released, so it may write a new signal
                // itself.
                handler(this, null);
            }
            // Watching resumes only after the handler returns.
            fileWatcher.EnableRaisingEvents = true;
        }

	    /// <summary>
	    /// Same rule as Restarter.StaysInFolder; it checks fileName before fileName is joined to
	    /// workingPath.
	    /// </summary>
	    private static bool IsRelativeFileName(string name)
	    {
	        if (string.IsNullOrEmpty(name))
	        {
	            return true;
	        }
	        if (name.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || Path.IsPathRooted(name))
	        {
	            return false;
	        }
	        foreach (string part in name.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
	        {
	            if (part == "..")
	            {
	                return false;
	            }
	        }
	        return true;
	    }

	    /// <summary>
	    /// Makes sure the signal file gives Administrators full control and Everyone read access,
	    /// replacing a differing rule for either one, and writes the ACL back only if something
	    /// changed. Inherited rules are scanned too, so an inherited full-control rule for
	    /// Administrators is enough.
	    /// </summary>
	    private void SetFilePermissions()
	    {
            bool adminSet = false;
            bool everyoneSet = false;
            SecurityIdentifier adminIdent = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            SecurityIdentifier everyoneIdent = new SecurityIdentifier(WellKnownSidType.WorldSid, null);

            FileSystemAccessRule adminRule = null;
            FileSystemAccessRule everyoneRule = null;
            FileSecurity ac = File.GetAccessControl(IPC_FILE);
            foreach (FileSystemAccessRule rule in ac.GetAccessRules(true, true, typeof(SecurityIdentifier)))
            {
                if (rule.IdentityReference == adminIdent)
                {
                    adminRule = rule;
                    // Full control counts even when extra bits are set alongside it.
                    if ((rule.FileSystemRights & FileSystemRights.FullControl) == FileSystemRights.FullControl)
                    {
                        adminSet = true;
                    }
                }
                else if (rule.IdentityReference == everyoneIdent)
                {
                    everyoneRule = rule;
                    // Synchronize is masked off, and any other extra right makes the rule differ.
                    // For example, Read plus Synchronize matches, but ReadAndExecute does not.
                    if ((rule.FileSystemRights & ~FileSystemRights.Synchronize) == FileSystemRights.Read)
                    {
                        everyoneSet = true;
                    }
                }
            }
            bool changed = false;
            if (!adminSet)
            {
                if (adminRule == null)
                {
                    ac.AddAccessRule(new FileSystemAccessRule(adminIdent, FileSystemRights.FullControl, AccessControlType.Allow));
                }
                else
                {
                    // The existing rule is removed first and then replaced by one granting full
                    // control.
                    ac.RemoveAccessRule(adminRule);
                    ac.AddAccessRule(new FileSystemAccessRule(adminIdent, FileSystemRights.FullControl, AccessControlType.Allow));
                }
                changed = true;
            }
            if (!everyoneSet)
            {
                if (everyoneRule == null)
                {
                    ac.AddAccessRule(new FileSystemAccessRule(everyoneIdent, FileSystemRights.Read, AccessControlType.Allow));
                }
                else
                {
                    // The same remove-then-add replacement, granting Everyone only Read.
                    ac.RemoveAccessRule(everyoneRule);
                    ac.AddAccessRule(new FileSystemAccessRule(everyoneIdent, FileSystemRights.Read, AccessControlType.Allow));
                }
                changed = true;
            }
            if (changed)
            {
                // Written back only when a rule was added or replaced, so an unchanged file is not
                // touched.
                File.SetAccessControl(IPC_FILE, ac);
            }
	    }
	}
}
