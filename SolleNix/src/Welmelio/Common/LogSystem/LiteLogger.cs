/*
 * Provides one logger per process that appends timestamped lines to a daily file for each level
 * and to one shared Log.txt. An in-process lock and a machine-wide named mutex keep writers apart.
 * The constructor creates the log directory and grants Administrators and Everyone full control
 * over it. Every WriteLine overload builds the text and hands it to InnerWriteLine, which drops
 * lines below the threshold and swallows any I/O failure. GetMessages reads the end of Log.txt
 * through a temporary copy and returns only lines it has not returned recently. Clear empties
 * Log.txt but leaves the daily files alone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace Welmelio.Common.LogSystem {
    /// <summary>
    /// Represents the type of message that is being logged.
    /// </summary>
    public enum LogLevel {
        /// <summary>
        /// The numeric values drive the threshold test (level &gt;= logLevel), so their order
        /// matters: with threshold Debug (1), Trace (0) is dropped and Info (10) is written.
        /// </summary>
        Trace = 0,
        Debug = 1,
        Info = 10,
        Notice = 20,
        Warning = 30,
        Critical = 40,
        Exceptions = 50,
    }

    /// <summary>
    /// Represents a logger, which logs to a file.
    /// </summary>
    public class Log {
        /// <summary>
        /// Read once, in the private constructor, so changing it after the singleton exists has no
        /// effect; use the LogLevel property instead.
        /// </summary>
        public static LogLevel DEFAULT_LOG_LEVEL = LogLevel.Debug;

        public static int DEFAULT_LOG_FILES = 10;
        public static int MAX_LOG_FILES = 100;

        /// <summary>
        /// Both paths join LogPath directly to a name, so LogPath must already end with a directory
        /// separator.
        /// </summary>
        private string logPath = Settings.SettingsManager.LogPath;
        private string logFileName = Settings.SettingsManager.LogPath + "Log.txt";

        private int numberOfLogFiles = MAX_LOG_FILES;
        private LogLevel logLevel;

        /// <summary>
        /// Starts at the current time, so the first GetMessages call reads Log.txt unless its write
        /// time happens to match exactly.
        /// </summary>
        private DateTime lastMessageTime = DateTime.Now;
        /// <summary>
        /// The most recent lines GetMessages has returned, used to suppress repeats; it is trimmed
        /// to at most 21 entries.
        /// </summary>
        private List<string> lastMessages = new List<string>();

        /// <summary>
        /// Volatile so the double-checked test in Instance never sees a half-built object; syncObj
        /// also serialises all file access inside this process.
        /// </summary>
        private static volatile Log instance = null;
        private static object syncObj = new object();

        private Mutex fileMutex;
        private Log() {
            logLevel = DEFAULT_LOG_LEVEL;

            bool mutexCreated = false;
            // Grants Everyone full control on the mutex so that processes running under other
            // accounts can open and wait on the same one.
            MutexAccessRule mutexRule = new MutexAccessRule(
                    new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                    MutexRights.FullControl,
                    AccessControlType.Allow);
            MutexSecurity mutexSecurity = new MutexSecurity();
            mutexSecurity.AddAccessRule(mutexRule);

            // The Global\ prefix makes the name visible across sessions, and initiallyOwned is
            // false, so the mutex is taken only through LockFile.
            fileMutex = new Mutex(false, @"Global\36E70131-68CF-4cb7-9CB6-8D592FBB05DB", out mutexCreated, mutexSecurity);

            // Directory creation runs under the mutex so that another process starting at the same
            // moment does not race on it.
            if (!Directory.Exists(logPath)) {
                LockFile();
                try {
                    Directory.CreateDirectory(this.logPath);
                } finally {
                    UnlockFile();
                }
            }
            LockFile();
            // A failure to change the ACL, such as for lack of rights, is ignored, and logging
            // continues with whatever permissions exist.
            try { //try to change directory permissions
                SetDirectoryPermissions();
            } catch (Exception) {
            } finally {
                UnlockFile();
            }
        }

        private void LockFile() {
            try {
                // When an AbandonedMutexException is thrown, the calling thread still owns the
                // mutex, so catching it and continuing keeps the later ReleaseMutex balanced.
                fileMutex.WaitOne();

            } catch (AbandonedMutexException) {
                //Since we dont care about what happens to those atm, this is sufficient to catch them.
            }
        }

        private void UnlockFile() {
            fileMutex.ReleaseMutex();
        }

        private void SetFilePermissions() {
            bool administratorFound = false;
            bool worldFound = false;

            var administratorSid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            var worldSid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);

            FileSystemAccessRule administratorRule = null;
            FileSystemAccessRule worldRule = null;

            FileSecurity fileSecurity = File.GetAccessControl(logFileName);
            foreach (FileSystemAccessRule rule in fileSecurity.GetAccessRules(true, true, typeof(SecurityIdentifier))) {
                if (rule.IdentityReference == administratorSid) {
                    administratorRule = rule;
                    if ((rule.FileSystemRights & FileSystemRights.FullControl) == FileSystemRights.FullControl) {
                        administratorFound = true;
                    }
                } else if (rule.IdentityReference == worldSid) {
                    worldRule = rule;
                    if ((rule.FileSystemRights & FileSystemRights.FullControl) == FileSystemRights.FullControl) {
                        worldFound = true;
                    }
                }
            }

            bool saveSettings = false;
            if (!administratorFound) {
                if (administratorRule == null) {
                    fileSecurity.AddAccessRule(new FileSystemAccessRule(administratorSid, FileSystemRights.FullControl, AccessControlType.Allow));
                } else {
                    fileSecurity.RemoveAccessRule(administratorRule);
                    fileSecurity.AddAccessRule(new FileSystemAccessRule(administratorSid, FileSystemRights.FullControl, AccessControlType.Allow));
                }

                saveSettings = true;
            }

            if (!worldFound) {
                if (worldRule == null) {
                    fileSecurity.AddAccessRule(new FileSystemAccessRule(worldSid, FileSystemRights.FullControl, AccessControlType.Allow));
                } else {
                    fileSecurity.RemoveAccessRule(worldRule);
                    fileSecurity.AddAccessRule(new FileSystemAccessRule(worldSid, FileSystemRights.FullControl, AccessControlType.Allow));
                }

                saveSettings = true;
            }

            if (saveSettings) {
                File.SetAccessControl(logFileName, fileSecurity);
            }
        }

        /// <summary>
        /// Ensures that Administrators and Everyone each hold a FullControl rule on the log
        /// directory. A rule that exists but lacks any FullControl bit is removed and replaced. New
        /// rules inherit to child folders and files, so the per-level directories and files pick
        /// them up. The ACL is written back only if something changed.
        /// </summary>
        private void SetDirectoryPermissions() {
            bool administratorFound = false;
            bool worldFound = false;

            var administratorSid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            var worldSid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);

            FileSystemAccessRule administratorRule = null;
            FileSystemAccessRule worldRule = null;

            DirectorySecurity dirSecurity = Directory.GetAccessControl(logPath);
            foreach (FileSystemAccessRule rule in dirSecurity.GetAccessRules(true, true, typeof(SecurityIdentifier))) {
                if (rule.IdentityReference == administratorSid) {
                    administratorRule = rule;
                    if ((rule.FileSystemRights & FileSystemRights.FullControl) == FileSystemRights.FullControl) {
                        administratorFound = true;
                    }
                } else if (rule.IdentityReference == worldSid) {
                    worldRule = rule;
                    if ((rule.FileSystemRights & FileSystemRights.FullControl) == FileSystemRights.FullControl) {
                        worldFound = true;
                    }
                }
            }

            bool saveSettings = false;
            if (!administratorFound) {
                if (administratorRule == null) {
                    // ContainerInherit | ObjectInherit makes the rule apply to subfolders and
                    // files created later under logPath.
                    dirSecurity.AddAccessRule(new FileSystemAccessRule(administratorSid, FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit | InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow));
                } else {
                    dirSecurity.RemoveAccessRule(administratorRule);
                    dirSecurity.AddAccessRule(new FileSystemAccessRule(administratorSid, FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit | InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow));
                }

                saveSettings = true;
            }

            if (!worldFound) {
                if (worldRule == null) {
                    dirSecurity.AddAccessRule(new FileSystemAccessRule(worldSid, FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit | InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow));
                } else {
                    dirSecurity.RemoveAccessRule(worldRule);
                    dirSecurity.AddAccessRule(new FileSystemAccessRule(worldSid, FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit | InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow));
                }

                saveSettings = true;
            }

            if (saveSettings) {
                Directory.SetAccessControl(logPath, dirSecurity);
            }
        }

        private void InnerWriteLine(LogLevel level, string value, string entry, string caller) {
            try {
                // Filtering happens before any lock is taken, so suppressed levels cost no mutex
                // wait.
                if (level >= logLevel) {
                    // The monitor is taken before the mutex, and Clear and GetMessages use the
                    // same order.
                    lock (syncObj) {
                        LockFile();
                        try {
                            // The enum name forms the path; for example, Warning on 05-Mar-2024
                            // writes to LogPath + "Warning_Logs\Warning_05-Mar-2024.txt", which
                            // gives one file per level per day.
                            string levelDir = Settings.SettingsManager.LogPath + level + "_Logs";

                            if (!Directory.Exists(levelDir)) {
                                Directory.CreateDirectory(levelDir);
                            }

                            String logFile = levelDir + "\\" + level + "_" + DateTime.Now.ToString("dd-MMM-yyyy") + ".txt";

                            // A new daily file begins with a LOG CREATED header line before the
                            // first entry is appended.
                            if (!File.Exists(logFile)) {
                                FileInfo fi = new FileInfo(logFile);
                                StreamWriter sw = fi.CreateText();
                                sw.WriteLine(DateTime.Now.ToString("dd-MMM-yyyy hh:mm:ss:fff") + "-- ----------LOG CREATED.----------");
                                sw.Close();
                            }

                            // A failed append to the daily file is swallowed here so that the line
                            // still reaches Log.txt below.
                            try {
                                StreamWriter sw = File.AppendText(logFile);
                                sw.WriteLine(DateTime.Now.ToString("dd-MMM-yyyy hh:mm:ss:fff") + "|" + value);
                                sw.Close();

                            } catch (Exception e) {
                                //File might be locked..
                            }
                            // Log.txt holds every level's lines; GetMessages and Clear read it.
                            File.AppendAllText(logFileName, DateTime.Now.ToString("dd-MMM-yyyy hh:mm:ss:fff") + "|" + value + Environment.NewLine);
                        } finally {
                            UnlockFile();
                        }
                    }
                }
            } catch (Exception ex) {
                //Failed to write to log, could be locked..
            }
        }

        /// <summary>
        /// Created lazily on first access; the outer null check avoids taking syncObj once the
        /// instance exists.
        /// </summary>
        public static Log Instance {
            get {
                if (instance == null) {
                    lock (syncObj) {
                        if (instance == null) {
                            instance = new Log();
                        }
                    }
                }

                return instance;
            }
        }

        public string GetMessages() {
            string recentText = String.Empty;
            string tailText = String.Empty;

            lock (syncObj) {
                LockFile();

                DateTime lastWriteTime;

                try {
                    lastWriteTime = File.GetLastWriteTime(logFileName);
                } catch (Exception ex) {
                    UnlockFile();
                    return String.Empty;
                }

                try {
                    // When Log.txt has not been written since the last call, nothing is read and
                    // an empty string is returned.
                    if (lastWriteTime != lastMessageTime) {
                        lastMessageTime = lastWriteTime;


                        // Reading a copy keeps the mutex-held window to one file copy, and the
                        // true flag overwrites any leftover temporary file.
                        string tempFile = Settings.SettingsManager.TempPath + "WelmelioLastLog.tmp";
                        File.Copy(logFileName, tempFile, true);

                        StreamReader sr = File.OpenText(tempFile);
                        // Seeks to at most the last 1024 bytes: a 600-byte file is read from
                        // offset 0, and a 5000-byte file from offset 3976.
                        if (sr.BaseStream.Length < 1024) {
                            sr.BaseStream.Seek(-sr.BaseStream.Length, SeekOrigin.End);
                        } else {
                            sr.BaseStream.Seek(-1024, SeekOrigin.End);
                        }
                        // Drops the first line, which after a mid-file seek is usually a partial
                        // line; on a short file this drops a whole line.
                        sr.ReadLine();
                        recentText = sr.ReadToEnd();
                        sr.Close();
                        sr.Dispose();

                        File.Delete(tempFile);
                    }
                } catch (Exception ex) {
                    //We failed to copy or read the file..
                    UnlockFile();
                    return String.Empty;
                }

                UnlockFile();
            }

            // Splitting on NewLine with RemoveEmptyEntries skips the blank line that Clear writes.
            if (recentText != String.Empty) {
                string[] lines = recentText.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

                foreach (string line in lines) {
                    if (!lastMessages.Contains(line)) {
                        tailText += line + Environment.NewLine;

                        // The oldest entry is removed before adding once Count exceeds 20, so the
                        // list stays at 21; a line repeated later is returned again only after it
                        // has been trimmed out.
                        if (lastMessages.Count > 20) {
                            lastMessages.RemoveAt(0);
                        }

                        lastMessages.Add(line);
                    }
                }
            }

            return tailText;

        }

        public int NumberOfLogFiles {
            get {
                return this.numberOfLogFiles;
            }
            set {
                // Values above 100 are ignored and the previous value is kept; for example,
                // setting 150 leaves it unchanged.
                if (value <= MAX_LOG_FILES) {
                    this.numberOfLogFiles = value;
                }
            }
        }

        public LogLevel LogLevel {
            get {
                return this.logLevel;
            }
            set {
                this.logLevel = value;
            }
        }

        public void WriteLine(LogLevel level, string value) {
            string entryName = "MSI Installer";
            string callerName = "Unknown";

            // The entry assembly is null when no managed executable started the process, in which
            // case the fixed fallback name is used.
            if (Assembly.GetEntryAssembly() != null) {
                entryName = Assembly.GetEntryAssembly().GetName().Name;
            }
            if (Assembly.GetCallingAssembly() != null) {
                callerName = Assembly.GetCallingAssembly().GetName().Name;
            }

            InnerWriteLine(level, value, entryName, callerName);
        }

        public void WriteLine(LogLevel level, string format, params object[] arg) {
            StringBuilder sbFormatted = new StringBuilder();
            // A malformed format string throws FormatException here, outside InnerWriteLine's
            // catch, so the exception reaches the caller.
            sbFormatted.AppendFormat(format, arg);

            InnerWriteLine(level, sbFormatted.ToString(), Assembly.GetEntryAssembly() == null ? "MSI Installer" : Assembly.GetEntryAssembly().GetName().Name, Assembly.GetCallingAssembly().GetName().Name);
        }

        public void WriteLine(LogLevel level, string value, Exception ex) {
            if (ex != null) {
                value += " :: " + ex.Message;
                // Exception.ToString already contains the type, message and stack trace; at the
                // Trace threshold the stack trace is appended a second time.
                value += " :: " + Environment.NewLine + ex.ToString();
                if (this.logLevel == LogLevel.Trace) {
                    value += " :: " + ex.StackTrace;
                }
            }
            InnerWriteLine(level, value, Assembly.GetEntryAssembly() == null ? "MSI Installer" : Assembly.GetEntryAssembly().GetName().Name, Assembly.GetCallingAssembly().GetName().Name);
        }

        public void Clear() {
            lock (syncObj) {
                LockFile();
                try {
                    // Writes a single newline instead of deleting the file, so Log.txt still
                    // exists and its write time changes, and the next GetMessages rereads it.
                    File.WriteAllText(logFileName, Environment.NewLine);
                } finally {
                    UnlockFile();
                }
            }
        }
    }

}
