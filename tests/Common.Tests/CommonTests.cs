/*
 * Checks shared library behaviour that needs no server. The areas covered are file encryption
 * round trips and the rejection of a cut ciphertext, descriptor equality, settings persistence,
 * the weekly schedule, report saving with HTML output, and the log. Tests that write Settings.xml
 * or SynchReports.xml do their work inside a KeptFile using block for that file name. The crypto
 * tests work in their own GUID-named temporary folder and delete it at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Welmelio.Common.LogSystem;
using Welmelio.Common.Presentation;
using Welmelio.Common.Report;
using Welmelio.Common.Security;
using Welmelio.Common.Settings;
using Xunit;

namespace Common.Tests
{
    public class CommonTests
    {
        [Fact]
        public void FileIsEncryptedAndDecryptedBack()
        {
            string dir = Path.Combine(Path.GetTempPath(), "crypto" + Guid.NewGuid());
            Directory.CreateDirectory(dir);
            byte[] data = new byte[100000];
            new Random(1).NextBytes(data);
            File.WriteAllBytes(dir + "/plain", data);
            byte[] key = new byte[32];
            // Fixed seeds give the same data and key on every run.
            new Random(2).NextBytes(key);
            // Longer files already at the output paths are replaced whole.
            File.WriteAllBytes(dir + "/crypt", new byte[300000]);
            File.WriteAllBytes(dir + "/back", new byte[300000]);

            FileCryptoHelper.EncryptFile(key, dir + "/plain", dir + "/crypt");
            Assert.NotEqual(data, File.ReadAllBytes(dir + "/crypt"));
            // The ciphertext may be at most 200 bytes longer than the 100000-byte plain file. This
            // also shows that the older 300000-byte content at that path was not left behind.
            Assert.True(new FileInfo(dir + "/crypt").Length < 100200);
            FileCryptoHelper.DecryptFile(key, dir + "/crypt", dir + "/back");

            Assert.Equal(data, File.ReadAllBytes(dir + "/back"));

            // Compressed, with the same path for input and output, as the helper allows.
            byte[] text = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Range(0, 20000).Select(i => "rad " + i + "\n")));
            File.WriteAllBytes(dir + "/same", text);
            // true asks for compression. The same path is both input and output.
            FileCryptoHelper.EncryptFile(key, dir + "/same", dir + "/same", true);
            Assert.NotEqual(text, File.ReadAllBytes(dir + "/same"));
            FileCryptoHelper.DecryptFile(key, dir + "/same", dir + "/same");
            Assert.Equal(text, File.ReadAllBytes(dir + "/same"));

            // A wrong key fails and leaves no file open.
            Assert.ThrowsAny<IOException>(() => FileCryptoHelper.DecryptFile(new byte[32], dir + "/crypt", dir + "/wrong"));
            // Opening with FileShare.None succeeds only if no handle remains. FileMode.Open also
            // shows that the failed run created wrong.
            File.Open(dir + "/crypt", FileMode.Open, FileAccess.ReadWrite, FileShare.None).Close();
            File.Open(dir + "/wrong", FileMode.Open, FileAccess.ReadWrite, FileShare.None).Close();
            Directory.Delete(dir, true);
        }

        [Fact]
        public void EncryptedFileWithItsMiddleCutOutFailsToDecrypt()
        {
            string dir = Path.Combine(Path.GetTempPath(), "crypto" + Guid.NewGuid());
            Directory.CreateDirectory(dir);
            byte[] data = new byte[100000];
            new Random(3).NextBytes(data);
            File.WriteAllBytes(dir + "/plain", data);
            // Plain and compressed: the header is 56 and 64 bytes; the cut keeps whole cipher blocks
            // and the end marker.
            foreach (bool compress in new[] { false, true })
            {
                FileCryptoHelper.EncryptFile(new byte[32], dir + "/plain", dir + "/crypt", compress);
                byte[] crypt = File.ReadAllBytes(dir + "/crypt");
                // Keeps the header, 100 whole 16-byte blocks and 8 more bytes, then appends the
                // original last 8. For example, without compression that is 56 + 1600 + 8 = 1664
                // bytes, followed by the 8-byte tail.
                int kept = (compress ? 64 : 56) + 16 * 100 + 8;
                File.WriteAllBytes(dir + "/cut", crypt.Take(kept).Concat(crypt.Skip(crypt.Length - 8)).ToArray());
                Task decrypt = Task.Run(() => FileCryptoHelper.DecryptFile(new byte[32], dir + "/cut", dir + "/back"));
                // Waiting at most 30 s turns a hanging decrypt into a failure instead of a blocked
                // run. Same proves that the decrypt finished first.
                Assert.Same(decrypt, Task.WhenAny(decrypt, Task.Delay(30000)).Result);
                // A task's fault is wrapped, so the IOException is the inner exception.
                Assert.IsAssignableFrom<IOException>(decrypt.Exception.InnerException);
            }
            Directory.Delete(dir, true);
        }

        [Fact]
        public void DescriptorsEqualButForDisplayOptionsAreOneSetKey()
        {
            ListViewItemDescriptor a = new ListViewItemDescriptor(), b = new ListViewItemDescriptor();
            a.Name = b.Name = "a.txt";
            b.DisplayOptions = DisplayOptions.BOLD;
            Assert.Equal(a, b);
            // Equal descriptors must also hash alike, so the set keeps one of the two.
            Assert.Single(new HashSet<GenericDescriptor> { a, b });
        }

        [Fact]
        public void SettingsAreSavedAndReadBack()
        {
            using (new KeptFile("Settings.xml"))
            {
                string old = SettingsManager.LoginServer;
                SettingsManager.LoginServer = "backup.test:8443";
                SettingsManager.Save();
                // Blanking the value first proves that LoadSettings read it back from the file.
                SettingsManager.LoginServer = "";
                SettingsManager.LoadSettings();
                Assert.Equal("backup.test:8443", SettingsManager.LoginServer);
                SettingsManager.LoginServer = old;
            }
        }

        [Fact]
        public void WeeklyScheduleRunsOnTheComingStoredWeekday()
        {
            using (new KeptFile("Settings.xml"))
            {
                // Tomorrow's weekday at this hour and minute, Monday 1 to Sunday 7 as the settings
                // dialog stores it.
                DateTime now = DateTime.Now, tomorrow = now.Date.AddDays(1);
                // DayOfWeek counts Sunday as 0 and is mapped to 7 here. For example, a Wednesday
                // tomorrow gives 3 and a Sunday gives 7.
                int day = tomorrow.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)tomorrow.DayOfWeek;
                // The weekday number travels in the day field of the date, with the current hour
                // and minute.
                SettingsManager.SetUpdateWeekly(new DateTime(1, 1, day, now.Hour, now.Minute, 0));
                Assert.Equal(tomorrow, SettingsManager.GetNextUpdate().Date);
                SettingsManager.LoadSettings();
            }
        }

        [Fact]
        public void FailureDetailShowsInHtmlReportAndCountsAsError()
        {
            using (new KeptFile("SynchReports.xml"))
            {
                SynchReportManager manager = SynchReportManager.Instance;
                SynchReport report = manager.CreateReport();
                ReportSection section = report.CreateSection("Filer");
                // A detail of type Failure with Error severity must be counted under
                // DetailType.Error once the reports are saved and loaded again.
                section.AppendDetail(section.CreateDetail(ReportDetail.DetailType.Failure, ReportDetail.SeverityLevel.Error, 7, "Kunde inte läsa fil.txt", ""));
                report.AppendReportSection(section);
                manager.AddReport(report);
                manager.SaveToXml();
                manager.LoadFromXml();

                Assert.Single(manager.GetLatestReport().getDetailsByType(ReportDetail.DetailType.Error));
                // The HTML is asked for with a time one second after now in UTC. Its text must
                // contain the detail.
                using (StreamReader reader = new StreamReader(manager.GetHTMLStream(DateTime.UtcNow.AddSeconds(1))))
                {
                    Assert.Contains("Kunde inte läsa fil.txt", reader.ReadToEnd());
                }
            }
        }

        [Fact]
        public void LoggedLineIsFoundByGetMessages()
        {
            // The GUID makes the line unique, so a match can only come from this write.
            string line = "testrad " + Guid.NewGuid();
            Log.Instance.WriteLine(LogLevel.Critical, line);
            Assert.Contains(line, Log.Instance.GetMessages());
        }
    }
}
