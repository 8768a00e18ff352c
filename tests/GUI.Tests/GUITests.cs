using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Common.Tests;
using Welmelio;
using Welmelio.Common.PluginSystem;
using Welmelio.Common.Presentation;
using Welmelio.Common.Report;
using Welmelio.Common.Settings;
using Welmelio.UserInterface.Dialogs;
using Welmelio.Workers;
using Xunit;

namespace GUI.Tests
{
    public class GUITests
    {
        [Fact]
        public void WorkerListsCoreRootsFromLoadedPluginAndStops()
        {
            string server = Environment.GetEnvironmentVariable("WELMELIO_TEST_SERVER");
            Assert.False(string.IsNullOrEmpty(server), "WELMELIO_TEST_SERVER saknas");
            Guid core = new Guid("{976B19AE-6D50-44c1-B2AA-C55C6957DD9C}");
            string loginServer = SettingsManager.LoginServer;
            SettingsManager.LoginServer = server;
            try
            {
                PluginManager.ReloadGUIPlugins();
                MainUIWorker worker = new MainUIWorker();
                WorkerTreeNodeDescriptorEventArgs answer = null;
                ManualResetEvent done = new ManualResetEvent(false);
                worker.GetLocalFoldersCompleted += (s, e) => { answer = e; done.Set(); };
                worker.Start();
                worker.BeginGetLocalFolders(core, null, "ctx");
                Assert.True(done.WaitOne(30000));
                worker.Stop();

                Assert.Null(answer.Exception);
                Assert.Equal("ctx", answer.Context);
                Assert.Equal(new[] { "Lokala kataloger", "Löstagbar media", "Nätverkskataloger" }, answer.DescriptorList.ConvertAll(d => d.Name));
                Assert.EndsWith("_" + core, answer.DescriptorList[0].OpenIconKey);
            }
            finally
            {
                SettingsManager.LoginServer = loginServer;
            }

            // Stop right after Start ends the worker thread (it used to keep running).
            MainUIWorker quick = new MainUIWorker();
            quick.Start();
            quick.Stop();
            Assert.False(((Thread)typeof(MainUIWorker).GetField("thread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(quick)).IsAlive);
        }

        [Fact]
        public void StartHourIsSeededOnceAndKept()
        {
            MethodInfo seed = typeof(Program).GetMethod("CreateNewXMLElementSettings", BindingFlags.NonPublic | BindingFlags.Static);
            string path = SettingsManager.DataPath + "MainSettings.xml";
            using (new KeptFile("MainSettings.xml"))
            {
                File.Delete(path);
                seed.Invoke(null, null);
                int hour = SettingsManager.GetUpdateTime().Hour;
                Assert.InRange(hour, 3, 5);

                File.WriteAllText(path, "<settings><BackupStartTime>22</BackupStartTime></settings>");
                seed.Invoke(null, null);
                Assert.Equal(22, SettingsManager.GetUpdateTime().Hour);

                File.WriteAllText(path, "<settings><other/></settings>");
                seed.Invoke(null, null);
                XmlDocument doc = new XmlDocument();
                doc.Load(path);
                Assert.InRange(int.Parse(doc.SelectSingleNode("/settings/BackupStartTime").InnerText), 3, 5);
                Assert.NotNull(doc.SelectSingleNode("/settings/other"));
            }
        }

        [Fact]
        public void ReportDialogShowsLatestReportAsTextAndClosesWithOK()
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

                using (SynchLogDialog dialog = new SynchLogDialog(true))
                {
                    dialog.Show();
                    string text = dialog.Controls["reportText"].Text;
                    Assert.Contains("Kunde inte läsa fil.txt", text);
                    Assert.DoesNotContain("<", text);

                    // -showreport exits with 0 only for DialogResult.OK.
                    ((Button)dialog.Controls["okButton"]).PerformClick();
                    Assert.Equal(DialogResult.OK, dialog.DialogResult);
                }
            }
        }

        [Fact]
        public void InstallStoresEnterpriseKeyAndUpdateMethod()
        {
            AutoUpdaterMethod method = SettingsManager.AutoUpdaterMethod;
            string key = SettingsManager.EnterpriseKey, machine = SettingsManager.MachineID;
            using (new KeptFile("Settings.xml"))
            {
                Assert.Equal(0, new Program().Run(new[] { "-install", "-enterpriseKey=K1", "-updateMethod=never" }));
                SettingsManager.LoadSettings();
                Assert.Equal(AutoUpdaterMethod.Never, SettingsManager.AutoUpdaterMethod);
                Assert.Equal("K1", SettingsManager.EnterpriseKey);
                Assert.True(SettingsManager.IsEnterprise);
            }
            SettingsManager.AutoUpdaterMethod = method;
            SettingsManager.EnterpriseKey = key;
            SettingsManager.MachineID = machine;
            SettingsManager.IsEnterprise = false;
        }
    }
}
