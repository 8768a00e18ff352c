/*
 * Drives the desktop program's windows from xUnit tests: start-up and hand-over between two
 * running copies, the settings and report dialogs, command-line set-up, and, against a backup
 * server named by the environment, the main window, server view and file search. Most window code
 * runs on the test thread, so waits go through UI.Until, which keeps handling window messages.
 * Only the first test runs the program on a thread of its own, and it polls without pumping.
 * Settings files are wrapped in KeptFile for each test, and static SettingsManager values changed
 * in memory are set back by hand. BackupTests share one BackupFixture, built once, which backs a
 * folder up before any of them runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Common.Tests;
using Welmelio;
using Welmelio.Common.Communication;
using Welmelio.Common.PluginSystem;
using Welmelio.Common.Presentation;
using Welmelio.Common.Report;
using Welmelio.Common.Settings;
using Welmelio.UserInterface;
using Welmelio.UserInterface.Dialogs;
using Xunit;

namespace GUI.Tests
{
    /// <summary>
    /// Helpers for tests that show forms on the test thread, which has no message loop of its own;
    /// window messages for those forms are handled only where Until calls Application.DoEvents.
    /// </summary>
    static class UI
    {
        /// <summary>
        /// Handles the window messages on this thread until done holds (at most a minute).
        /// </summary>
        public static bool Until(Func<bool> done)
        {
            // Each poll first handles pending messages, so the forms can repaint and take queued
            // work, then checks done; SpinUntil returns false once 60000 ms pass, and callers hand
            // that to Assert.True.
            return SpinWait.SpinUntil(() => { Application.DoEvents(); return done(); }, 60000);
        }

        /// <summary>
        /// Searches child controls at every depth; Single throws unless exactly one control has the
        /// name, so a renamed or duplicated control fails the test here instead of acting on the
        /// wrong one.
        /// </summary>
        public static T Find<T>(Form form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true).Single();
        }
    }

    public class GUITests
    {
        /// <summary>
        /// Deleting MainSettings.xml first leaves the start hour unset, so the first handed-over
        /// start must seed it (the test accepts 3 to 5). The second start, after 22 is written,
        /// must keep 22 instead of seeding again.
        /// </summary>
        [Fact]
        public void SecondStartHandsOverToTheRunningOneAndStartHourIsSeededOnce()
        {
            string path = SettingsManager.DataPath + "MainSettings.xml";
            // Reads the start hour straight from the file on each call, so it sees what the other
            // process wrote; int.Parse throws if the node is missing or not a number.
            Func<int> hour = () => { XmlDocument doc = new XmlDocument(); doc.Load(path); return int.Parse(doc.SelectSingleNode("/settings/BackupStartTime").InnerText); };
            Action start = () =>
            {
                // A separate process running the program's assembly with -showreport;
                // UseShellExecute false starts the command directly, without the shell.
                Process second = Process.Start(new ProcessStartInfo("mono", "\"" + typeof(Program).Assembly.Location + "\" -showreport") { UseShellExecute = false });
                try
                {
                    // A process still running after 30 s has stayed up on its own instead of
                    // handing over; the finally kills it so no stray copy outlives the test.
                    Assert.True(second.WaitForExit(30000), "the second start opened a window of its own");
                }
                finally
                {
                    if (!second.HasExited)
                        second.Kill();
                }
            };
            using (new KeptFile("MainSettings.xml"))
            {
                File.Delete(path);
                // The running program shows its window from Run (what Main calls after the set-up),
                // here on a thread of its own.
                Form[] before = Application.OpenForms.Cast<Form>().ToArray();
                // Only a report dialog that was not open before this test counts, so a window left
                // by another test is not mistaken for the one Run shows.
                Func<Form> shown = () => Application.OpenForms.OfType<SynchLogDialog>().Except(before).SingleOrDefault();
                Thread first = new Thread(() => new Program().Run(new[] { "-showreport" }));
                // Windows Forms windows need a single-threaded apartment, and the apartment must
                // be set before Start because it can't change once the thread runs.
                first.SetApartmentState(ApartmentState.STA);
                first.Start();
                try
                {
                    // Plain polling is enough here: the window's messages are handled by the
                    // message loop on the first thread, not this one.
                    Assert.True(SpinWait.SpinUntil(() => shown() != null, 60000));
                    // A further start of the program seeds the start hour once and keeps it, hands over
                    // to the running one and ends.
                    start();
                    Assert.InRange(hour(), 3, 5);
                    // A file holding only the start hour; the next start must read 22 and leave
                    // it.
                    File.WriteAllText(path, "<settings><BackupStartTime>22</BackupStartTime></settings>");
                    // The running one listens again a moment after each hand-over.
                    Thread.Sleep(2000);
                    // The Sleep above gives the running copy time to listen again; started sooner,
                    // this start may find it not yet listening and fail the 30 s wait.
                    start();
                    Assert.Equal(22, hour());
                    // Hand-overs must not end the running copy.
                    Assert.True(first.IsAlive);
                }
                finally
                {
                    // The window belongs to the first thread, so Close is sent there with Invoke;
                    // the Join below then waits up to 30 s for that thread.
                    Form window = shown();
                    if (window != null)
                        window.Invoke(new MethodInvoker(window.Close));
                    first.Join(30000);
                }
            }
        }

        /// <summary>
        /// Both rounds use the login server from the environment. OK must write the dialog's values
        /// to disk, which LoadSettings proves by re-reading them; Cancel after Verify must leave
        /// the values stored by the first round.
        /// </summary>
        [Fact]
        public void SettingsDialogSavesWithOKAndCancelLeavesThemAfterALicenceCheck()
        {
            string path = SettingsManager.DataPath + "Settings.xml";
            using (new KeptFile("Settings.xml"))
            {
                // Saving first makes sure Settings.xml exists, so its bytes can be taken now and
                // written back in the finally, whatever the test changes.
                SettingsManager.Save();
                byte[] before = File.ReadAllBytes(path);
                try
                {
                    SettingsManager.LoginServer = Environment.GetEnvironmentVariable("WELMELIO_TEST_SERVER");
                    SettingsManager.License = "L-1";
                    SettingsManager.Save();

                    // The dialog's modal loop runs inside Settings; the action changes the licence
                    // and the update method, then closes the dialog with OK.
                    Settings(d =>
                    {
                        UI.Find<TextBox>(d, "licenseBox").Text = "L-2";
                        UI.Find<RadioButton>(d, "manualRadio").Checked = true;
                        UI.Find<Button>(d, "okButton").PerformClick();
                    });
                    // Reloading from disk shows that OK saved the values, not only set them in
                    // memory.
                    SettingsManager.LoadSettings();
                    Assert.Equal("L-2", SettingsManager.License);
                    Assert.Equal(UpdateIntervalMethod.Manual, SettingsManager.UpdateIntervalMethod);

                    // The server refuses the licence; Cancel then leaves the values of before the dialog.
                    string status = null;
                    // The status label is read before Cancel closes the dialog, since the form is
                    // disposed once Settings returns.
                    Settings(d =>
                    {
                        UI.Find<TextBox>(d, "licenseBox").Text = "L-3";
                        UI.Find<RadioButton>(d, "dailyRadio").Checked = true;
                        UI.Find<Button>(d, "verifyButton").PerformClick();
                        status = UI.Find<Label>(d, "licenseStatusLabel").Text;
                        UI.Find<Button>(d, "cancelButton").PerformClick();
                    });
                    // Either wording passes: the licence was refused, or the server could not
                    // confirm it.
                    Assert.Matches("^Licensen (är inte giltig|kunde inte bekräftas)", status);
                    Assert.Equal("L-2", SettingsManager.License);
                    Assert.Equal(UpdateIntervalMethod.Manual, SettingsManager.UpdateIntervalMethod);
                }
                finally
                {
                    // Writing the original bytes back and reloading also resets the static
                    // SettingsManager values the rounds changed.
                    File.WriteAllBytes(path, before);
                    SettingsManager.LoadSettings();
                }
            }
        }

        /// <summary>
        /// Opens the settings dialog as the main window's Verktyg, Inställningar does and acts in it.
        /// </summary>
        static void Settings(Action<SettingsDialog> act)
        {
            // ShowDialog blocks until the dialog closes, and Shown is raised once the dialog is
            // visible with its modal loop running. So act runs inside that loop and must close the
            // dialog itself, or ShowDialog never returns.
            using (SettingsDialog dialog = new SettingsDialog(SettingsDialogType.Normal, SettingsDialogTab.License))
            {
                dialog.Shown += delegate { act(dialog); };
                dialog.ShowDialog();
            }
        }

        /// <summary>
        /// The report is built and saved through the report manager before the dialog opens, so the
        /// dialog has an entry with a known failure text to show.
        /// </summary>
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
                    // Show is modeless, so the test goes on at once and reads the controls; the
                    // report must appear as plain text, with no '<' left from markup.
                    dialog.Show();
                    string text = dialog.Controls["reportText"].Text;
                    Assert.Contains("Kunde inte läsa fil.txt", text);
                    Assert.DoesNotContain("<", text);

                    // -showreport exits with 0 only for DialogResult.OK.
                    ((Button)dialog.Controls["okButton"]).PerformClick();
                    // Clicking OK must leave DialogResult set to OK, read here before the using
                    // block disposes the dialog.
                    Assert.Equal(DialogResult.OK, dialog.DialogResult);
                }
            }
        }

        /// <summary>
        /// Run returns the exit code instead of ending the process, so the failure can be checked
        /// as 1.
        /// </summary>
        [Fact]
        public void EnterpriseSetupWithoutTheMonitorServiceEndsWithAnError()
        {
            // Windows service control is missing here, as when the service is not installed.
            Assert.Equal(1, new Program().Run(new[] { "-enterpriseSetup" }));
        }

        [Fact]
        public void RestartWrapperTakesOverALeftLockAndWaitsIdleForItsSignal()
        {
            RestartWrapperChecks.Check(typeof(SolleNix.RestartWrapper));
        }

        /// <summary>
        /// Install writes Settings.xml and changes static SettingsManager values. The file is put
        /// back by the using block, while the static values are saved before and set back after by
        /// hand, so later tests in this process see them as before. IsEnterprise is set to false
        /// whatever it was.
        /// </summary>
        [Fact]
        public void InstallStoresEnterpriseKeyAndUpdateMethod()
        {
            AutoUpdaterMethod method = SettingsManager.AutoUpdaterMethod;
            string key = SettingsManager.EnterpriseKey, machine = SettingsManager.MachineID;
            using (new KeptFile("Settings.xml"))
            {
                // Exit code 0 means success; reloading then reads what install stored.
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

    /// <summary>
    /// A folder with one file added to the core (file) module and backed up once as the backup
    /// service does, to the backup server stand-in at WELMELIO_TEST_SERVER (Settings.xml points
    /// there). Settings.xml and the module's AlveRa.xml are put back.
    /// </summary>
    public class BackupFixture : IDisposable
    {
        /// <summary>
        /// Id of the core module; used to get its monitor plug-in here and its GUI plug-in in the
        /// search test.
        /// </summary>
        public static readonly Guid Core = new Guid("{976B19AE-6D50-44c1-B2AA-C55C6957DD9C}");
        /// <summary>
        /// A new temporary folder per fixture, so runs never share files; Dispose deletes it whole.
        /// </summary>
        public readonly string Work = Path.Combine(Path.GetTempPath(), "gui-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// A unique file name, so the search finds exactly this one file; the 'ö' also carries a
        /// non-ASCII character through backup, search and restore.
        /// </summary>
        public readonly string Name = "sökfil-" + Guid.NewGuid().ToString("N") + ".txt";
        public string Dir { get { return Path.Combine(Work, "data"); } }
        /// <summary>
        /// Both are created with the other field initializers, before the constructor body runs;
        /// Dispose disposes the module file first.
        /// </summary>
        readonly KeptFile settingsFile = new KeptFile("Settings.xml"), moduleFile = new KeptFile("Plugins/AlveRa.xml");
        /// <summary>
        /// The core module's settings object, found by reflection; it stays null until found, which
        /// tells Dispose whether a folder may have been added.
        /// </summary>
        object coreSettings;

        public BackupFixture()
        {
            try
            {
                // The variable must be set; when it is empty the assertion fails the fixture, and
                // with it every test in the class.
                string server = Environment.GetEnvironmentVariable("WELMELIO_TEST_SERVER");
                Assert.False(string.IsNullOrEmpty(server), "WELMELIO_TEST_SERVER saknas");
                SettingsManager.LoginServer = server;
                SettingsManager.Save();
                Communicator.GetHomeServer();
                Directory.CreateDirectory(Dir);
                File.WriteAllText(Path.Combine(Dir, Name), "återställd");

                PluginManager.ReloadMonitorPlugins();
                IMonitorPlugin monitor = PluginManager.GetMonitorPlugin(Core);
                // The module's types are not referenced at compile time, so its settings class and
                // FolderOptions enum are taken from the plug-in's own assembly by name.
                Assembly module = monitor.GetType().Assembly;
                coreSettings = module.GetType("AlveRa.Settings.CoreSettings").GetProperty("Instance").GetValue(null);
                // Enum.Parse accepts the comma-separated names and combines them into one flags
                // value.
                coreSettings.GetType().GetMethod("AddFolder").Invoke(coreSettings, new object[] {
                    Dir, Enum.Parse(module.GetType("AlveRa.Settings.FolderOptions"), "LocalFolder, IncludeSubDirs"), "", "", null, new List<string>() });
                XmlDocument resume = new XmlDocument();
                resume.LoadXml("<resume/>");
                // One backup run, given an empty resume document; the tests rely on it having
                // stored the file.
                Assert.True(monitor.Synchronize(resume));
            }
            catch
            {
                // A constructor that throws leaves no object for anyone to dispose, so it cleans
                // up what it did and then rethrows.
                Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            // Removing the folder and saving only when coreSettings was found keeps a failed
            // constructor's Dispose from calling into a module that never loaded.
            if (coreSettings != null)
            {
                coreSettings.GetType().GetMethod("RemoveFolder").Invoke(coreSettings, new object[] { Dir });
                coreSettings.GetType().GetMethod("Save").Invoke(coreSettings, null);
            }
            moduleFile.Dispose();
            settingsFile.Dispose();
            // The check keeps Dispose from throwing when the constructor failed before the folder
            // was made.
            if (Directory.Exists(Work))
                Directory.Delete(Work, true);
        }
    }

    /// <summary>
    /// xUnit builds one BackupFixture for the whole class and hands it to every test's constructor,
    /// so the backup runs once and no test may undo it.
    /// </summary>
    public class BackupTests : IClassFixture<BackupFixture>
    {
        readonly BackupFixture f;

        public BackupTests(BackupFixture fixture)
        {
            f = fixture;
        }

        /// <summary>
        /// Shows the main window as the program does and waits until the core module's top folders
        /// and the backed-up folder under "Lokala kataloger" are listed.
        /// </summary>
        MainUI ShowMainWindow()
        {
            // Three top nodes, with the fixture's folder under the first, means the window's
            // background work has listed the backed-up data; Until keeps the form's messages
            // flowing while it waits, up to a minute.
            MainUI form = new MainUI();
            form.Show();
            TreeView tree = UI.Find<TreeView>(form, "folderTree");
            Assert.True(UI.Until(() => tree.Nodes.Count == 3 && tree.Nodes[0].Nodes.Cast<TreeNode>().Any(n => n.Text == f.Dir)));
            return form;
        }

        [Fact]
        public void MainWindowShowsTheCoreModulesLocalTreeAndStopsItsWorkerOnClose()
        {
            MainUI form = ShowMainWindow();
            Assert.Equal(new[] { "Lokala kataloger", "Löstagbar media", "Nätverkskataloger" }, UI.Find<TreeView>(form, "folderTree").Nodes.Cast<TreeNode>().Select(n => n.Text));

            // The worker's thread is not a background one: left running, it would keep the program alive.
            form.Close();
            // The worker and its thread are private, so both are read by reflection; the thread
            // must already have ended when Close returns, with no waiting.
            object worker = typeof(MainUI).GetField("worker", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            Assert.False(((Thread)worker.GetType().GetField("thread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(worker)).IsAlive);
        }

        [Fact]
        public void ServerViewPickerReachesTheEndOfToday()
        {
            using (MainUI form = ShowMainWindow())
            {
                // MaxDate must reach at least 23:59:59 today (tomorrow's midnight less one
                // second); a limit at today's midnight would leave out anything backed up later in
                // the day.
                UI.Find<ToolStrip>(form, "toolStrip").Items["serverViewButton"].PerformClick();
                // A backup made at 23:59:30 is then listed "as of now".
                Assert.True(UI.Find<DateTimePicker>(form, "timePicker").MaxDate >= DateTime.Today.AddDays(1).AddSeconds(-1));
                form.Close();
            }
        }

        [Fact]
        public void SearchFindsTheBackedUpFileAndRestoresIt()
        {
            // As the main window does: the plug-ins loaded with it as their UI, the home server found.
            PluginManager.ReloadGUIPlugins();
            // The core module's GUI plug-in gets a test main window whose Target is where restored
            // files go; that folder lies under the fixture's temporary folder, so Dispose removes
            // it.
            AlveRa.Tests.TestUI ui = new AlveRa.Tests.TestUI { Target = Path.Combine(f.Work, "hit") };
            Directory.CreateDirectory(ui.Target);
            PluginManager.GetGUIPlugin(BackupFixture.Core).SetMainUI(ui);
            Communicator.GetHomeServer();

            using (SearchForm form = new SearchForm())
            {
                form.Show();
                // The search runs from the typed name; Until keeps messages flowing until at least
                // one result appears.
                UI.Find<TextBox>(form, "SearchPattern").Text = f.Name;
                ListView results = UI.Find<ListView>(form, "resultView");
                Assert.True(UI.Until(() => results.Items.Count > 0));
                // Exactly one hit is expected, its text a path ending in a backslash and the file
                // name.
                Assert.EndsWith("\\" + f.Name, results.Items.Cast<ListViewItem>().Single().Text);
                results.Items[0].Selected = true;
                // Restore runs on the selected hit; the restored file must then hold the text the
                // fixture wrote.
                UI.Find<Button>(form, "RestoreButton").PerformClick();
                form.Close();
            }
            Assert.Equal("återställd", File.ReadAllText(Path.Combine(ui.Target, f.Name)));
        }
    }
}
