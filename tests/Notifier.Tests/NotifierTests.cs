using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using SolleNix;
using Welmelio.Common.Report;
using Welmelio.Common.Settings;
using WelmelioNotifier;
using Xunit;

namespace Notifier.Tests
{
    /// <summary>
    /// The notifier as Program.Main starts it (SettingsManager.Init, then NotifierGUI(false) shown by
    /// Application.Run), driven through its menu, balloons and windows under Xvfb. What it touches
    /// under DataPath is put back as it was found.
    /// </summary>
    public class NotifierTests : IDisposable
    {
        static NotifierTests()
        {
            SettingsManager.Init();
        }

        private static readonly string[] files = { "Settings.xml", "SynchReports.xml", "lbupdateripc.dat", "lbipc.dat", "credentials.xml" };
        private readonly byte[][] found = Array.ConvertAll(files, f => File.Exists(SettingsManager.DataPath + f) ? File.ReadAllBytes(SettingsManager.DataPath + f) : null);
        private readonly Queue<KeyValuePair<string, Action<Form>>> steps = new Queue<KeyValuePair<string, Action<Form>>>();
        private readonly System.Windows.Forms.Timer driver = new System.Windows.Forms.Timer { Interval = 100 };
        private readonly List<string> messages = new List<string>();
        private readonly string loginServer = SettingsManager.LoginServer, license = SettingsManager.License;
        private NotifierGUI gui;

        public NotifierTests()
        {
            // A window the notifier opens (a modal one runs its own loop) gets the next step once
            // it is the newest open window of the step's kind; one that no step takes within 10 s
            // is closed, so that the test fails instead of waiting for ever.
            DateTime waiting = DateTime.Now;
            driver.Tick += (s, e) =>
            {
                Form top = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && !(f is NotifierGUI) && f.GetType().Name != "BalloonWindow");
                if (top != null && steps.Count > 0 && top.GetType().Name == steps.Peek().Key)
                {
                    Action<Form> act = steps.Dequeue().Value;
                    top.BeginInvoke(new Action(() => act(top)));
                }
                else if (top != null && DateTime.Now - waiting > TimeSpan.FromSeconds(10))
                    top.DialogResult = DialogResult.Cancel;
                else if (top != null)
                    return;
                waiting = DateTime.Now;
            };
            driver.Start();
        }

        public void Dispose()
        {
            try
            {
                driver.Dispose();
                if (gui != null)
                {
                    // The form leaves its watchers, timer and settings handler behind; stopped so
                    // that putting the files back reaches no disposed form.
                    Field<FileSystemWatcher>("fileWatcher").EnableRaisingEvents = false;
                    Field<FileSystemWatcher>("killWatcher").EnableRaisingEvents = false;
                    Field<System.Windows.Forms.Timer>("timer").Stop();
                    Field<RestartWrapper>("restartWrapper").Dispose();
                    SettingsManager.Instance.SettingChanged -= (EventHandler)Delegate.CreateDelegate(typeof(EventHandler), gui, typeof(NotifierGUI).GetMethod("SettingChanged", BindingFlags.NonPublic | BindingFlags.Instance));
                    // Mono's NotifyIcon does not join the form's components, so it is disposed apart.
                    Field<NotifyIcon>("notifyIcon").Dispose();
                    // Application.Exit (the notifier's end) leaves a quit message that would end
                    // the next modal loop; the form's own messages go before it is disposed.
                    Application.DoEvents();
                    gui.Dispose();
                }
            }
            finally
            {
                for (int i = 0; i < files.Length; i++)
                    WriteWhole(files[i], found[i]);
                SettingsManager.LoadSettings();
                SettingsManager.LoginServer = loginServer;
                SettingsManager.License = license;
                NotifierGUI.HideCredentialsDialog = false;
            }
        }

        private void Start()
        {
            gui = new NotifierGUI(false);
            gui.Show();
            Application.DoEvents();
        }

        private T Field<T>(string name)
        {
            return (T)typeof(NotifierGUI).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(gui);
        }

        private ToolStripMenuItem Item(string name)
        {
            return Field<ToolStripMenuItem>(name);
        }

        private void Then(string window, Action<Form> act)
        {
            steps.Enqueue(new KeyValuePair<string, Action<Form>>(window, act));
        }

        /// <summary>Notes a message box's text and answers it.</summary>
        private void Answer(Form box, string button)
        {
            messages.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
            Click(box, button);
        }

        private static void Click(Form form, string button)
        {
            form.Controls.OfType<Button>().Single(b => b.Text == button).PerformClick();
        }

        private static bool Until(Func<bool> done)
        {
            return SpinWait.SpinUntil(() => { Application.DoEvents(); return done(); }, 20000);
        }

        /// <summary>The balloon the notifier shows with this text.</summary>
        private static Form Balloon(string text)
        {
            Form balloon = null;
            Until(() => (balloon = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.GetType().Name == "BalloonWindow" && f.Text.Contains(text))) != null);
            Assert.NotNull(balloon);
            return balloon;
        }

        /// <summary>A click on a balloon, as Mono's balloon window takes it (mouse down).</summary>
        private static void ClickBalloon(Form balloon)
        {
            typeof(Control).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(balloon, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0) });
            // Showing the window makes its handle anew, in the message loop.
            Application.DoEvents();
        }

        /// <summary>
        /// The arguments with which act starts InstallPath + WelmelioGUI.exe, or null: for it,
        /// InstallPath is a folder whose WelmelioGUI.exe only notes its arguments.
        /// </summary>
        private static string GuiStartedBy(Action act)
        {
            FieldInfo installPath = typeof(SettingsManager).GetField("installPath", BindingFlags.NonPublic | BindingFlags.Instance);
            object was = installPath.GetValue(SettingsManager.Instance);
            string dir = Path.Combine(Path.GetTempPath(), "notifier-" + Guid.NewGuid()) + "/";
            Directory.CreateDirectory(dir);
            File.WriteAllText(dir + "WelmelioGUI.exe", "#!/bin/sh\necho \"$@\" > \"$0.tmp\" && mv \"$0.tmp\" \"$0.args\"\n");
            Process.Start("chmod", "+x " + dir + "WelmelioGUI.exe").WaitForExit();
            installPath.SetValue(SettingsManager.Instance, dir);
            try
            {
                act();
                return Until(() => File.Exists(dir + "WelmelioGUI.exe.args")) ? File.ReadAllText(dir + "WelmelioGUI.exe.args").Trim() : null;
            }
            finally
            {
                installPath.SetValue(SettingsManager.Instance, was);
                Directory.Delete(dir, true);
            }
        }

        /// <summary>Writes Settings.xml with these elements set, as the GUI saves it.</summary>
        private static void SaveSettings(params string[] elementsAndValues)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(SettingsManager.DataPath + "Settings.xml");
            for (int i = 0; i < elementsAndValues.Length; i += 2)
                (doc.DocumentElement[elementsAndValues[i]] ?? doc.DocumentElement.AppendChild(doc.CreateElement(elementsAndValues[i]))).InnerXml = elementsAndValues[i + 1];
            MemoryStream content = new MemoryStream();
            doc.Save(content);
            WriteWhole("Settings.xml", content.ToArray());
        }

        /// <summary>
        /// Puts a file under DataPath in place whole (null: deletes it). A reload of the settings
        /// that reads Settings.xml half written takes it for broken and writes the settings in
        /// memory over it; one in flight holds the file a moment, so the write is tried again.
        /// </summary>
        private static void WriteWhole(string name, byte[] content)
        {
            string path = SettingsManager.DataPath + name;
            Assert.True(SpinWait.SpinUntil(() =>
            {
                try
                {
                    if (content == null)
                        File.Delete(path);
                    else
                    {
                        File.WriteAllBytes(path + ".new", content);
                        if (File.Exists(path)) File.Replace(path + ".new", path, null); else File.Move(path + ".new", path);
                    }
                    return true;
                }
                catch (IOException)
                {
                    return false;
                }
            }, 5000));
        }

        [Fact]
        public void LicenceWindowIsRefreshedOnSettingsChangeAndOpensFromBalloonAndMenu()
        {
            string server = Environment.GetEnvironmentVariable("WELMELIO_TEST_SERVER");
            Assert.False(string.IsNullOrEmpty(server), "WELMELIO_TEST_SERVER saknas");
            Start();
            Assert.False(gui.Visible);

            // Settings saved (by the GUI) refresh the window; the stand-in refuses the licence, so the
            // refresh ends in the warning balloon, whose click opens the window.
            string licence = "LIC-" + Guid.NewGuid().ToString("N");
            SaveSettings("loginServer", server, "license", licence);
            ClickBalloon(Balloon("Kunde ej kontakta Welmelio"));
            Assert.True(gui.Visible);
            Assert.Equal(licence, Field<Label>("lValueLicenseNumber").Text);

            // Its Stäng hides it only; the menu opens it again.
            Field<Button>("btnClose").PerformClick();
            Assert.False(gui.Visible);
            Assert.False(gui.IsDisposed);
            Item("menuOpenGUI").PerformClick();
            Application.DoEvents();
            Assert.True(gui.Visible);
        }

        [Fact]
        public void MenuStartsTheGuiAndAsksBeforeClosingWhenUpdatesAreAskedFor()
        {
            Start();
            Assert.Equal("", GuiStartedBy(() => Item("menuOpenWelmelioGUI").PerformClick()));

            SettingsManager.AutoUpdaterMethod = AutoUpdaterMethod.AskMeFirst;
            Then("MessageBoxForm", f => Answer(f, "No"));
            Item("menuClose").PerformClick();
            Assert.True(Field<NotifyIcon>("notifyIcon").Visible);
            Then("MessageBoxForm", f => Answer(f, "Yes"));
            Item("menuClose").PerformClick();
            Assert.Empty(steps);
            Assert.Equal(2, messages.Count(m => m.StartsWith("Om du stänger av Welmelio Notifier")));
            Assert.False(Field<NotifyIcon>("notifyIcon").Visible);
        }

        [Fact]
        public void ReportBalloonCountsErrorsAndOpensTheReport()
        {
            Start();
            SynchReport report = SynchReportManager.Instance.CreateReport();
            ReportSection section = report.CreateSection("Filer");
            section.AppendDetail(section.CreateDetail(ReportDetail.DetailType.Failure, ReportDetail.SeverityLevel.Error, 7, "Kunde inte läsa fil.txt", ""));
            report.AppendReportSection(section);
            SynchReportManager.Instance.AddReport(report);
            SynchReportManager.Instance.SaveToXml();

            Form balloon = Balloon("Backup genomförd med 1 fel");
            Assert.Equal("-showreport", GuiStartedBy(() => ClickBalloon(balloon)));
            Assert.Equal("-showreport", GuiStartedBy(() => Item("menuShowWelmelioReport").PerformClick()));
        }

        [Fact]
        public void UpdateSignalOpensTheUpdateDialogAndKillFileEndsTheNotifier()
        {
            Start();
            using (RestartWrapper wrapper = new RestartWrapper())
                wrapper.SignalUpdateAvailable();
            // "Uppdatera nu" needs Windows service control; "Senare" closes the dialog only.
            Then("AutoUpdaterAskMeFirstDialog", f => Click(f, "Senare"));
            ClickBalloon(Balloon("Klicka här för att starta uppdatering av Welmelio."));
            Assert.Empty(steps);
            Assert.True(Field<NotifyIcon>("notifyIcon").Visible);

            // The updater writes lbipc.dat to stop the notifier.
            File.WriteAllText(SettingsManager.DataPath + "lbipc.dat", "stop");
            Assert.True(Until(() => !Field<NotifyIcon>("notifyIcon").Visible));
        }

        [Fact]
        public void CredentialDialogAsksUntilThePasswordIsValidAndStoresIt()
        {
            // An enterprise user whose folders need credentials and who has no valid password
            // stored is asked at the first tick (in the constructor). The user is listed already
            // (else the tick asks the monitor to add it); the settings are loaded at once, so that
            // no later reload of them reaches the notifier.
            string user = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
            File.Delete(SettingsManager.getCredentialsPath());
            SaveSettings("isEnterprise", "True", "credentialsRequired", "True", "users", "<user>" + user + "</user>");
            SettingsManager.LoadSettings();
            Then("CredentialDialog", f => Click(f, "OK"));
            Then("MessageBoxForm", f => Answer(f, "OK"));
            Then("CredentialDialog", f => { f.Controls.OfType<TextBox>().Single().Text = "hemligt"; Click(f, "OK"); });
            Start();
            Assert.Empty(steps);
            Assert.Equal(new[] { "Fel lösenord för " + user + "." }, messages);
            using (CredentialManager stored = new CredentialManager(SettingsManager.getCredentialsPath()))
                Assert.Equal("hemligt", stored.getPassword(user));

            // The menu opens it too; dismissed, the minute ticks ask no more.
            Assert.True(Item("menuShowCredentialsDialog").Available);
            Then("CredentialDialog", f => Click(f, "Avbryt"));
            Item("menuShowCredentialsDialog").PerformClick();
            Assert.Empty(steps);
            Assert.True(NotifierGUI.HideCredentialsDialog);
        }
    }
}
