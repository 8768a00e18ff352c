using System;
using System.IO;
using System.Threading;
using Welmelio.Common.LogSystem;
using Welmelio.Common.Settings;
using Xunit;

namespace Common.Tests
{
    public class LogTests
    {
        /// <summary>
        /// Whether a line logged from another thread is written within five seconds, that is
        /// whether the log's lock is free.
        /// </summary>
        public static bool OtherThreadLogs(Action write)
        {
            Thread thread = new Thread(() => write()) { IsBackground = true };
            thread.Start();
            return thread.Join(5000);
        }

        [Fact]
        public void FailedWriteOrClearReleasesTheLogLock()
        {
            string line = "efter fel " + Guid.NewGuid();
            // A file where the level's folder should be: creating the folder fails.
            string levelDir = SettingsManager.LogPath + LogLevel.Exceptions + "_Logs";
            string logFile = SettingsManager.LogPath + "Log.txt", kept = logFile + ".kept";
            Assert.False(Directory.Exists(levelDir));
            File.WriteAllText(levelDir, "");
            try
            {
                Log.Instance.WriteLine(LogLevel.Exceptions, "ingen mapp");
                Assert.True(OtherThreadLogs(() => Log.Instance.WriteLine(LogLevel.Critical, line)));
                // Log.txt itself: a long entry another thread logs after it can push it out of the tail GetMessages gives.
                using (StreamReader log = new StreamReader(new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    Assert.Contains(line, log.ReadToEnd());

                // A folder where Log.txt should be: clearing it fails.
                File.Move(logFile, kept);
                Directory.CreateDirectory(logFile);
                Assert.ThrowsAny<Exception>(() => Log.Instance.Clear());
                Assert.True(OtherThreadLogs(() => Log.Instance.WriteLine(LogLevel.Critical, line)));
            }
            finally
            {
                File.Delete(levelDir);
                if (File.Exists(kept))
                {
                    Directory.Delete(logFile);
                    File.Move(kept, logFile);
                }
            }
        }
    }
}
