using System;
using System.IO;
using System.Linq;
using Welmelio.Common.LogSystem;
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
            new Random(2).NextBytes(key);

            FileCryptoHelper.EncryptFile(key, dir + "/plain", dir + "/crypt");
            Assert.NotEqual(data, File.ReadAllBytes(dir + "/crypt"));
            FileCryptoHelper.DecryptFile(key, dir + "/crypt", dir + "/back");

            Assert.Equal(data, File.ReadAllBytes(dir + "/back"));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void SettingsAreSavedAndReadBack()
        {
            using (new KeptFile("Settings.xml"))
            {
                string old = SettingsManager.LoginServer;
                SettingsManager.LoginServer = "backup.test:8443";
                SettingsManager.Save();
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
                int day = tomorrow.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)tomorrow.DayOfWeek;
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
                section.AppendDetail(section.CreateDetail(ReportDetail.DetailType.Failure, ReportDetail.SeverityLevel.Error, 7, "Kunde inte läsa fil.txt", ""));
                report.AppendReportSection(section);
                manager.AddReport(report);
                manager.SaveToXml();
                manager.LoadFromXml();

                Assert.Single(manager.GetLatestReport().getDetailsByType(ReportDetail.DetailType.Error));
                using (StreamReader reader = new StreamReader(manager.GetHTMLStream(DateTime.UtcNow.AddSeconds(1))))
                {
                    Assert.Contains("Kunde inte läsa fil.txt", reader.ReadToEnd());
                }
            }
        }

        [Fact]
        public void LoggedLineIsFoundByGetMessages()
        {
            string line = "testrad " + Guid.NewGuid();
            Log.Instance.WriteLine(LogLevel.Critical, line);
            Assert.Contains(line, Log.Instance.GetMessages());
        }
    }
}
