/*
 * Loads the restart helper executable by reflection and drives its own Log singleton through
 * WriteLine, GetMessages and Clear. Write looks up the three-argument WriteLine and turns the
 * level name into the helper's enum. OtherThreadWrites tries a write from a second thread for up
 * to 5 s; if it finishes, a failed call on the test thread did not leave the log's lock held.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Welmelio.Common.Settings;
using Xunit;

namespace Updater.Tests
{
    /// <summary>
    /// The restart helper's own copy of the log (SolleNix.exe's Welmelio.Common.LogSystem.Log).
    /// </summary>
    public class RestartHelperLogTests
    {
        /// <summary>
        /// Loaded from the folder of the updater assembly, where the helper executable is placed
        /// beside it.
        /// </summary>
        private static readonly Assembly Helper = Assembly.LoadFrom(Path.GetDirectoryName(typeof(BelroVo.Updater).Assembly.Location) + "/SolleNix.exe");
        private static readonly Type LogType = Helper.GetType("Welmelio.Common.LogSystem.Log");
        private static readonly Type Level = Helper.GetType("Welmelio.Common.LogSystem.LogLevel");
        /// <summary>
        /// A static property, so GetValue gets no target.
        /// </summary>
        private static readonly object Log = LogType.GetProperty("Instance").GetValue(null);

        private static void Write(string level, string line)
        {
            LogType.GetMethod("WriteLine", new[] { Level, typeof(string), typeof(Exception) }).Invoke(Log, new object[] { Enum.Parse(Level, level), line, null });
        }

        private static bool OtherThreadWrites(string line)
        {
            Thread thread = new Thread(() => Write("Critical", line)) { IsBackground = true };
            thread.Start();
            // False when the write is still blocked after 5 s; as a background thread it cannot
            // keep the process alive.
            return thread.Join(5000);
        }

        [Fact]
        public void LineIsFoundByGetMessagesAndAFailedWriteOrClearReleasesTheLock()
        {
            // The test runner's domain has no entry assembly, like an installer.
            string line = "omstart " + Guid.NewGuid();
            Write("Critical", line);
            Assert.Contains(line, (string)LogType.GetMethod("GetMessages").Invoke(Log, null));

            // A file where the level's folder should be: creating the folder fails.
            string levelDir = SettingsManager.LogPath + "Exceptions_Logs";
            string logFile = SettingsManager.LogPath + "Log.txt", kept = logFile + ".kept";
            // A leftover folder would let the write below succeed, and the test would then prove
            // nothing.
            Assert.False(Directory.Exists(levelDir));
            File.WriteAllText(levelDir, "");
            try
            {
                // Not asserted: only the lock's release afterwards is checked.
                Write("Exceptions", "ingen mapp");
                Assert.True(OtherThreadWrites(line));

                // A folder where Log.txt should be: clearing it fails.
                File.Move(logFile, kept);
                Directory.CreateDirectory(logFile);
                // ThrowsAny, because Invoke wraps the failure in a TargetInvocationException.
                Assert.ThrowsAny<Exception>(() => LogType.GetMethod("Clear").Invoke(Log, null));
                Assert.True(OtherThreadWrites(line));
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
