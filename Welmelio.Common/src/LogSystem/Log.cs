/*
 * Writes timestamped text lines to a shared log folder and hands back the newest lines for
 * display. A single Log instance is created on first Instance access. It opens a machine-wide
 * named mutex and makes sure the folder exists and grants full control to Administrators and
 * Everyone. Every write, read and clear first takes the static syncObj lock, which serialises
 * threads in this process, and then the named mutex, which serialises processes; the mutex is
 * always released on every path. Each accepted line goes both to a daily per-level file and to the
 * combined Log.txt, which GetMessages tails and Clear empties.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

using Welmelio.Common.Settings;

namespace Welmelio.Common.LogSystem
{
    /// <summary>
    /// The log class is used to write and manipulate the application log
    /// </summary>
    public class Log
    {
        /// <summary>
        /// The default log level (this may be overridden on each application start-up)
        /// </summary>
        public static LogLevel DEFAULT_LOG_LEVEL = LogLevel.Debug;

        /// <summary>
        /// The default number of log files
        /// </summary>
        public static int DEFAULT_LOG_FILES = 10;

        /// <summary>
        /// Maximum days which developer can dynamically set "DEFAULT_LOG_FILES"
        /// </summary>
        public static int MAX_LOG_FILES = 100;

        /// <summary>
        /// The singleton instance
        /// </summary>
        private static volatile Log instance = null;

        /// <summary>
        /// The singleton lock object
        /// </summary>
        private static object syncObj = new object();

        /// <summary>
        /// The log path
        /// </summary>
        string logPath = Common.Settings.SettingsManager.LogPath;

        ///<summary>
        ///The file to write to
        ///</summary>
        string logFileName = Common.Settings.SettingsManager.LogPath + "Log.txt";

        /// <summary>
        /// The log level that is desired
        /// </summary>
        LogLevel logLevel;

        /// <summary>
        /// Number of log files
        /// </summary>
        int numberOfLogFiles = MAX_LOG_FILES;

        /// <summary>
        /// For saving the log date file
        /// </summary>
        DateTime lastMessageTime = DateTime.Now;

        /// <summary>
        /// A string for help with updating the application log
        /// </summary>
        List<string> lastMessages = new List<string>();

        /// <summary>
        /// To prevent log file from being overwritten in multithreading
        /// </summary>
        Mutex fileMutex;

        /// <summary>
        /// The internal constructor
        /// </summary>
        Log()
        {
            // The level is copied from the static default once, at construction; after that only
            // the LogLevel property changes it, and later edits to DEFAULT_LOG_LEVEL have no
            // effect on this instance.
            logLevel = DEFAULT_LOG_LEVEL;
            bool createdNew;
            // The rule gives the world SID full control so that processes running under other
            // accounts can open the same mutex and take part in the locking.
            MutexAccessRule everyoneAllAccess = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.FullControl, AccessControlType.Allow);
            MutexSecurity mutexSecurity = new MutexSecurity();
            mutexSecurity.AddAccessRule(everyoneAllAccess);
            // The Global\\ prefix places the mutex in the machine-wide namespace, so every process
            // that constructs a Log on this machine shares it; initiallyOwned is false, so nobody
            // holds it yet.
            fileMutex = new Mutex(false, "Global\\36E70131-68CF-4cb7-9CB6-8D592FBB05DB", out createdNew, mutexSecurity);

            // Field initialisers have already read logPath from SettingsManager, so this is the
            // folder configured at the moment of first Instance access.
            if (Directory.Exists(logPath) == false)
            {
                // Creating the folder under the mutex stops two starting processes from racing on
                // it; CreateDirectory does nothing if the folder appeared in the meantime.
                LockFile();
                try
                {
                    Directory.CreateDirectory(logPath);
                }
                finally
                {
                    UnlockFile();
                }
            }

            // Permissions are checked on every construction, not only right after the folder was
            // created, so a folder whose rules were narrowed is widened again.
            LockFile();
            try
            {
                // Set the correct access rules to log folder
                SetDirectoryPermissions();
            }
            catch (Exception)
            {
                // Exceptions could be thrown if another process tries to concurrently read the log folder
            }
            finally
            {
                // The release sits in finally, so an error in SetDirectoryPermissions, which the
                // catch above discards, never leaves this thread owning the mutex.
                UnlockFile();
            }
        }

        ///<summary>
        /// Locks the log file. Must call UnlockFile() later! (An alternative would be to do this
        /// using file streaming (FileShare.None) but this would require the whole log to be singleton and
        /// it is already done like this)
        ///</summary>
        void LockFile()
        {
            // When WaitOne throws AbandonedMutexException the wait has still succeeded and this
            // thread owns the mutex, so swallowing it keeps every LockFile paired with its
            // UnlockFile.
            try
            {
                // Waits with no timeout, so while any process holds the mutex every logging call
                // here blocks.
                fileMutex.WaitOne();
            }
            catch (AbandonedMutexException)
            {
                // AbandonedMutexException is being thrown in the Windows 7 application WaitOne() call.
                // However everything seems to work properly regardless - so just catch the exception.
            }
        }

        /// <summary>
        /// Unlocks the log file. Must have called LockFile() first!
        /// </summary>
        void UnlockFile()
        {
            // ReleaseMutex throws if the calling thread does not own the mutex, so each call must
            // follow a LockFile on the same thread.
            fileMutex.ReleaseMutex();
        }

        /// <summary>
        /// Sets the file permissions that gives all the rights needed for software
        /// functionality while maintaining file protection
        /// </summary>
        void SetFilePermissions()
        {
            // The flags record whether an existing rule already grants every FullControl bit; the
            // rule variables keep the last matching rule so that a partial one can be swapped out.
            bool foundAdministratorName = false;
            bool foundWorldName = false;

            SecurityIdentifier administratorIdentifier = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            SecurityIdentifier worldIdentifier = new SecurityIdentifier(WellKnownSidType.WorldSid, null);

            FileSystemAccessRule administratorAccessRule = null;
            FileSystemAccessRule worldAccessRule = null;

            // Get the security policy associated with this file...
            FileSecurity fileSecurity = File.GetAccessControl(logFileName);

            // Passing true, true returns both explicit and inherited rules, translated to SIDs so
            // they can be compared with the two well-known identifiers.
            foreach (FileSystemAccessRule rule in fileSecurity.GetAccessRules(true, true, typeof(SecurityIdentifier)))
            {
                if (rule.IdentityReference == administratorIdentifier)
                {
                    administratorAccessRule = rule;
                    // The mask test needs every FullControl bit, so a rule that grants only Read
                    // and Write leaves the flag false and is later replaced.
                    if ((rule.FileSystemRights & FileSystemRights.FullControl) == FileSystemRights.FullControl)
                    {
                        foundAdministratorName = true;
                    }
                }
                else if (rule.IdentityReference == worldIdentifier)
                {
                    worldAccessRule = rule;
                    if ((rule.FileSystemRights & FileSystemRights.FullControl) == FileSystemRights.FullControl)
                    {
                        foundWorldName = true;
                    }
                }
            }

            bool write = false;
            // A rule that exists but falls short of FullControl is removed before the full rule is
            // added; it is never merged with it.
            if (foundAdministratorName == false)
            {
                if (administratorAccessRule == null)
                {
                    fileSecurity.AddAccessRule(new FileSystemAccessRule(administratorIdentifier, FileSystemRights.FullControl, AccessControlType.Allow));
                }
                else
                {
                    fileSecurity.RemoveAccessRule(administratorAccessRule);
                    fileSecurity.AddAccessRule(new FileSystemAccessRule(administratorIdentifier, FileSystemRights.FullControl, AccessControlType.Allow));
                }

                write = true;
            }

            if (foundWorldName == false)
            {
                if (worldAccessRule == null)
                {
                    fileSecurity.AddAccessRule(new FileSystemAccessRule(worldIdentifier, FileSystemRights.FullControl, AccessControlType.Allow));
                }
                else
                {
                    fileSecurity.RemoveAccessRule(worldAccessRule);
                    fileSecurity.AddAccessRule(new FileSystemAccessRule(worldIdentifier, FileSystemRights.FullControl, AccessControlType.Allow));
                }

                write = true;
            }

            // The modified ACL is written back only if one of the two rules was added or replaced;
            // otherwise the file is left untouched.
            if (write == true)
            {
                // Set the new access settings...
                File.SetAccessControl(logFileName, fileSecurity);
            }
        }

        /// <summary>
        /// Sets the directory permissions that gives all the rights needed for software
        /// functionality while maintaining file protection
        /// </summary>
        void SetDirectoryPermissions()
        {
            // Uses the same check-and-replace logic as SetFilePermissions, but on the log folder
            // and with inheritable rules.
            bool foundAdministratorName = false;
            bool foundWorldName = false;

            SecurityIdentifier administratorIdentifier = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            SecurityIdentifier worldIdentifier = new SecurityIdentifier(WellKnownSidType.WorldSid, null);

            FileSystemAccessRule administratorAccessRule = null;
            FileSystemAccessRule worldAccessRule = null;

            // Get the security policy associated with this file...
            DirectorySecurity dirSecurity = Directory.GetAccessControl(logPath);

            foreach (FileSystemAccessRule rule in dirSecurity.GetAccessRules(true, true, typeof(SecurityIdentifier)))
            {
                if (rule.IdentityReference == administratorIdentifier)
                {
                    administratorAccessRule = rule;
                    if ((rule.FileSystemRights & FileSystemRights.FullControl) == FileSystemRights.FullControl)
                    {
                        foundAdministratorName = true;
                    }
                }
                else if (rule.IdentityReference == worldIdentifier)
                {
                    worldAccessRule = rule;
                    if ((rule.FileSystemRights & FileSystemRights.FullControl) == FileSystemRights.FullControl)
                    {
                        foundWorldName = true;
                    }
                }
            }

            bool write = false;
            if (foundAdministratorName == false)
            {
                if (administratorAccessRule == null)
                {
                    // ObjectInherit plus ContainerInherit with no propagation flags makes the rule
                    // apply to the folder itself and be inherited by files and subfolders created
                    // later, such as Log.txt and the per-level folders.
                    dirSecurity.AddAccessRule(
                        new FileSystemAccessRule(
                            administratorIdentifier,
                            FileSystemRights.FullControl,
                            InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
                            PropagationFlags.None,
                            AccessControlType.Allow));
                }
                else
                {
                    dirSecurity.RemoveAccessRule(administratorAccessRule);
                    dirSecurity.AddAccessRule(
                        new FileSystemAccessRule(
                            administratorIdentifier,
                            FileSystemRights.FullControl,
                            InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
                            PropagationFlags.None,
                            AccessControlType.Allow));
                }

                write = true;
            }

            if (foundWorldName == false)
            {
                if (worldAccessRule == null)
                {
                    dirSecurity.AddAccessRule(
                        new FileSystemAccessRule(
                            worldIdentifier,
                            FileSystemRights.FullControl,
                            InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
                            PropagationFlags.None,
                            AccessControlType.Allow));
                }
                else
                {
                    dirSecurity.RemoveAccessRule(worldAccessRule);
                    dirSecurity.AddAccessRule(
                        new FileSystemAccessRule(
                            worldIdentifier,
                            FileSystemRights.FullControl,
                            InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
                            PropagationFlags.None,
                            AccessControlType.Allow));
                }

                write = true;
            }

            // The folder ACL is replaced only if one of the two rules was added or replaced above.
            if (write == true)
            {
                // Set the new access settings...
                Directory.SetAccessControl(logPath, dirSecurity);
            }
        }

        /// <summary>
        /// Appends a line to a log file, first creating it with a header line. Must have called
        /// LockFile() first!
        /// </summary>
        void WriteToFile(string fileName, string value)
        {
            // A missing file is created with a header line before its first entry; any exception
            // on this branch is not caught here and goes up to InnerWriteLine.
            if (File.Exists(fileName) == false)
            {
                FileInfo logFile = new FileInfo(fileName);

                StreamWriter writer = logFile.CreateText();

                // also write a line to the log about creating the file
                writer.WriteLine(DateTime.Now.ToString("dd-MMM-yyyy hh:mm:ss:fff") + "-- ----------LOG CREATED.----------");

                // Each entry is the timestamp (day, abbreviated month, year, a 12-hour hour field,
                // minutes, seconds, milliseconds), then '|', then the text.
                writer.WriteLine(DateTime.Now.ToString("dd-MMM-yyyy hh:mm:ss:fff") + "|" + value);

                writer.Close();
            }
            else
            {
                try
                {
                    // AppendText opens the existing file at its end; any failure on this branch is
                    // swallowed, and that entry is dropped without notice.
                    StreamWriter writer = File.AppendText(fileName);
                    writer.WriteLine(DateTime.Now.ToString("dd-MMM-yyyy hh:mm:ss:fff") + "|" + value);
                    writer.Close();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Inner write line function for the log
        /// </summary>
        /// <remarks>
        /// This method is the worker function of WriteLine...
        /// </remarks>
        void InnerWriteLine(LogLevel level, string value, string entry, string caller)
        {
            // The outer try swallows every exception, including folder creation failures, so a
            // logging call never throws into the caller.
            try
            {
                // Entries below the configured level are dropped before any lock is taken; a level
                // passes when its enum value is at or above logLevel.
                if (level >= this.logLevel)
                {
                    // The syncObj lock is taken before the mutex, the same order GetMessages and
                    // Clear use, so no two paths can each hold one lock while waiting for the
                    // other.
                    lock (syncObj)
                    {
                        LockFile();
                        try
                        {
                            // Each level gets its own folder under the log path; for example,
                            // level Warning gives LogPath + "Warning_Logs". The plain
                            // concatenation needs LogPath to end with a path separator.
                            string levelDir = SettingsManager.LogPath + level + "_Logs";
                            if (Directory.Exists(levelDir) == false)
                            {
                                Directory.CreateDirectory(levelDir);
                            }

                            // There is one file per level per local day, so the first Warning
                            // entry of a new day starts a fresh Warning_<day>.txt, and WriteToFile
                            // gives it its header line.
                            string logLevelFileName = levelDir + "\\" + level + "_" + DateTime.Now.ToString("dd-MMM-yyyy") + ".txt";
                            // The per-level file is written first; if creating it throws, the
                            // Log.txt write below is skipped for this entry.
                            WriteToFile(logLevelFileName, value);
                            // Log.txt holds every level's lines; GetMessages and Clear read it.
                            WriteToFile(logFileName, value);
                        }
                        finally
                        {
                            UnlockFile();
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// Gets the singleton instance of Log
        /// </summary>
        public static Log Instance
        {
            get
            {
                // Double-checked locking: the volatile field lets the unlocked check see a fully
                // built instance, and the second check inside the lock stops two threads from both
                // constructing one.
                if (instance == null)
                {
                    // This is the same syncObj that guards file access, so the constructor's mutex
                    // waits happen while it is held.
                    lock (syncObj)
                    {
                        if (instance == null)
                        {
                            instance = new Log();
                        }
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// Reads log and returns a string
        /// </summary>
        public string GetMessages()
        {
            DateTime lastWriteTime;
            string recentText = string.Empty;
            string tailText = string.Empty;
            // Copying and reading happen under both locks; splitting the text into new lines
            // happens after they are released and touches only lastMessages.
            lock(syncObj)
            {
            LockFile();
            //Reads the lastwrite time
            try
            {
                // If the write time cannot be read, the mutex is released right here and an empty
                // string is returned.
                lastWriteTime = File.GetLastWriteTime(logFileName);
            }
            catch (Exception)
            {
                UnlockFile();
                return string.Empty;
            }

            try
            {
                // The file is read only when its write time differs from the last one seen;
                // lastMessageTime starts at construction time, so a file unchanged since then
                // yields an empty result.
                if (lastWriteTime != lastMessageTime)
                {
                    // The new time is recorded before the copy, so if the read below fails, that
                    // same write time is not tried again until the file changes.
                    lastMessageTime = lastWriteTime;

                    string tempFile = SettingsManager.TempPath + "WelmelioLastLog.tmp";
                    // The log is copied over any earlier temp copy; the copy is what gets read and
                    // then deleted.
                    File.Copy(logFileName, tempFile, true);

                    StreamReader instream = File.OpenText(tempFile);
                    // At most the last 1024 bytes are read. A 300-byte file is sought back 300
                    // bytes to offset 0, so the line skipped next is its first, complete line. A
                    // 5000-byte file is sought to offset 3976.
                    if (instream.BaseStream.Length < 1024)
                    {
                        //Place the position at the start of the file
                        //Must set to a negative number since it is from the end of the 
                        //file - which is seen as beyond the end of the file...
                        instream.BaseStream.Seek(-instream.BaseStream.Length, SeekOrigin.End);
                    }
                    else
                    {
                        //Place the position 1024 bytes or 1K from the end
                        //Must set to a negative number since it is from the end of the 
                        //file - which is seen as beyond the end of the file...
                        instream.BaseStream.Seek(-1024, SeekOrigin.End);
                    }

                    //Drop the first line since it is incomplete. In this case it is not required
                    //since there is only one line in the file (string) - however, keep it as a reminder
                    //if the file is made to be written line by line instead..
                    instream.ReadLine();

                    //Read the lines in the file (string)
                    recentText = instream.ReadToEnd();

                    // Cleanup and close the streams
                    instream.Close();
                    instream.Dispose();

                    // In this case, delete the file - no need writing data here...
                    File.Delete(tempFile);
                }
            }
            catch (Exception)
            {
                // Any failure while copying or reading releases the mutex and returns an empty
                // string.
                UnlockFile();
                return string.Empty;
            }
            // This is the release on the success path; each early return above does its own
            // release.
            UnlockFile();
            }

            // An empty recentText means either that the file did not change or that the tail held
            // only the skipped line.
            if (recentText != string.Empty)
            {
                //Separate the lines, removing the delimeter
                string[] lines = recentText.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

                //Go through the lines and add each, provided it has not
                //been added already (we shouldn't get doubles but we don't want
                //to risk it!
                foreach (string line in lines)
                {
                    // lastMessages remembers lines already returned, so when a tail overlaps the
                    // previous call's tail only unseen lines come back; every line starts with a
                    // millisecond timestamp, so real repeats are rare.
                    if (!lastMessages.Contains(line))
                    {
                        tailText += line + Environment.NewLine;

                        //Remove the first line (topmost line is
                        //the oldest added message!) if the line count is too big..
                        //this keeps the number of lines down...
                        if (lastMessages.Count > 20)
                        {
                            lastMessages.RemoveAt(0);
                        }
                        lastMessages.Add(line);
                    }
                }
            }
            // Returns only the unseen lines, each ending in Environment.NewLine, or an empty
            // string.
            return tailText;
        }
        

        /// <summary>
        /// Gets and sets the number of log files
        /// </summary>
        public int NumberOfLogFiles
        {
            get
            {
                return numberOfLogFiles;
            }
            set
            {
                // Values above MAX_LOG_FILES are ignored and the previous count is kept; zero and
                // negative values are accepted. The field starts at MAX_LOG_FILES, not at
                // DEFAULT_LOG_FILES.
                if (value <= MAX_LOG_FILES)
                {
                    numberOfLogFiles = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the current log level
        /// </summary>
        public LogLevel LogLevel
        {
            get
            {
                return logLevel;
            }
            set
            {
                // The new level takes effect at the next InnerWriteLine filter and at the Debug
                // check in the exception overload of WriteLine.
                logLevel = value;
            }
        }

        /// <summary>
        /// Writes a line to the log
        /// </summary>
        public void WriteLine(LogLevel level, string value)
        {
            // These fallback names are used when the runtime reports no entry assembly or no
            // calling assembly.
            string entryAssembly = "MSI Installer";
            string callingAssembly = "Unknown";

            if (Assembly.GetEntryAssembly() != null)
            {
                // GetEntryAssembly is null when the process was not started from a managed
                // executable, and that is when the "MSI Installer" label is used.
                entryAssembly = Assembly.GetEntryAssembly().GetName().Name;
            }
            if (Assembly.GetCallingAssembly() != null)
            {
                // GetCallingAssembly names the assembly of the method that called WriteLine, not
                // Log's own assembly.
                callingAssembly = Assembly.GetCallingAssembly().GetName().Name;
            }

            InnerWriteLine(level, value, entryAssembly, callingAssembly);
        }

        /// <summary>
        /// Writes a line to the log
        /// </summary>
        public void WriteLine(LogLevel level, string format, params object[] arg)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // AppendFormat runs outside InnerWriteLine's try, so a placeholder beyond the
            // arguments, such as "{1}" with one argument, throws FormatException to the caller.
            sb.AppendFormat(format, arg);
            InnerWriteLine(
                level,
                sb.ToString(),
                Assembly.GetEntryAssembly() == null ? "MSI Installer" : Assembly.GetEntryAssembly().GetName().Name,
                Assembly.GetCallingAssembly().GetName().Name);
        }

        /// <summary>
        /// Writes a line to the log
        /// </summary>
        /// <param name="ex">An optional exception param. If provided its message and details are written
        /// to the log, and its stack trace as well provided the log level is debug</param>
        public void WriteLine(LogLevel level, string value, Exception ex)
        {
            // A null exception leaves value unchanged; otherwise the message and then, on a new
            // line, ex.ToString() are appended, each after a " :: " separator.
            if (ex != null)
            {
                value += " :: " + ex.Message;
                value += " :: " + Environment.NewLine + ex.ToString();
                // The check uses this Log's configured level, not the entry's level, so a Warning
                // entry gets the extra stack trace whenever the log runs at Debug.
                if (logLevel == LogLevel.Debug)
                {
                    value += " :: " + ex.StackTrace;
                }
            }

            // No entry assembly when called from an installer or a test runner's domain.
            InnerWriteLine(
                level,
                value,
                Assembly.GetEntryAssembly() == null ? "MSI Installer" : Assembly.GetEntryAssembly().GetName().Name,
                Assembly.GetCallingAssembly().GetName().Name);
        }

        /// <summary>
        /// Empties the log out (after it has been confirmed with the user!)
        /// </summary>
        public void Clear()
        {
            // Uses the same lock order as writes, so a clear cannot interleave with a line being
            // appended by any process that shares the mutex.
            lock(syncObj)
            {
                LockFile();
                // WriteAllText replaces the whole content with one newline and creates the file if
                // it is missing; because the file then exists, later writes append with no
                // creation header, and GetMessages drops the empty line via RemoveEmptyEntries.
                try
                {
                    //Empty the file by writing a empty string on top of the old file
                    File.WriteAllText(logFileName, Environment.NewLine);
                }
                finally
                {
                    UnlockFile();
                }
            }
        }
    }
}
