/*
 * Runs a hidden tray form that keeps license and storage figures up to date and shows tray
 * balloons for finished backups, license expiry, an unreachable server and available updates. The
 * constructor wires two file watchers on the settings data folder, a settings-changed hook, a
 * power-mode hook and a one-minute credential timer, while updateTimer drives UpdateInformation,
 * first after a startup delay and then hourly. Each balloon sets tipState just before it is shown,
 * so notifyIcon_BalloonTipClicked knows which action to run. Handlers that can be raised off the
 * UI thread marshal themselves back with Invoke before touching controls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.IO;

using Welmelio.Common;
using Welmelio.Common.Settings;
using Welmelio.Common.Communication;
using Welmelio.Common.Report;
using WelmelioNotifier.Dialogs;
using System.ServiceProcess;
using Welmelio.Common.Security;
using Welmelio.Common.LogSystem;
using System.Threading;
using Microsoft.Win32;
using System.Security.Principal;
using WelmelioNotifier.MonitorWCF;
using SolleNix;

namespace WelmelioNotifier
{
    public partial class NotifierGUI : Form
    {
        /// <summary>
        /// 120000 ms, two minutes: the first updateTimer interval outside debug mode and again
        /// after a resume from suspend.
        /// </summary>
        private const int STARTUP_DELAY = 120000;
        /// <summary>
        /// 3600000 ms, one hour; UpdateInformation sets updateTimer to this on every run, so every
        /// later refresh is hourly.
        /// </summary>
        private const int UPDATE_INTERVAL = 3600000;
        /// <summary>
        /// Interval of the credential timer, so timer_Tick runs once a minute.
        /// </summary>
        private const int MILLISECONDS_PER_MINUTE = 60000;

        /// <summary>
        /// True until the first Shown event has been handled.
        /// </summary>
        private bool startup = true;
        /// <summary>
        /// While true, timer_Tick skips the user detection and password checks.
        /// </summary>
        public static volatile bool HideCredentialsDialog = false;
        /// <summary>
        /// Overwritten by GetLicenseLimit in UpdateInformation; until then it is MaxValue.
        /// </summary>
        private DateTime expireDate=DateTime.MaxValue;
        private System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        public static volatile bool FirstRun = true;
        private bool debug;
        /// <summary>
        /// The four sizes are filled through out parameters in UpdateInformation; each limit is
        /// also passed to GetSize when its usage label is formatted.
        /// </summary>
        private long dataLimit;
        private long historyLimit;
        private long activeSize;
        private long historySize;
        private FileSystemWatcher fileWatcher;
        private FileSystemWatcher killWatcher;
        /// <summary>
        /// Records which action a click on the most recently shown balloon runs.
        /// </summary>
        private BalloonTipState tipState;
        /// <summary>
        /// Replaced with a fresh instance by InitUpdateWatcher on every settings change.
        /// </summary>
        private RestartWrapper restartWrapper;
        private object thisLock = new object();

        /// <summary>
        /// Passes true, so a form built this way gets the two-second first update and is shown on
        /// its first Shown event.
        /// </summary>
        public NotifierGUI() : this(true) { }

        public NotifierGUI(bool debug)
        {
            // Must run first, because the lines below change fonts and text on controls it
            // creates.
            InitializeComponent();

            this.debug = debug;

            // Header labels get the default font 2.5 pt larger and bold; a default of 8.25 pt
            // gives 10.75 pt.
            Font headerFont = new Font(Control.DefaultFont.FontFamily, Control.DefaultFont.Size + 2.5f, FontStyle.Bold);
            this.lHeaderLicenseInformation.Font = headerFont;
            this.lHeaderUsage.Font = headerFont;

            this.menuOpenWelmelioGUI.Text = "&Starta Welmelio GUI";
            SettingsManager.Instance.SettingChanged += new EventHandler(SettingChanged);
            // Only writes (LastWrite) to the sync report file raise fileWatcher_Changed, which
            // announces a finished backup.
            fileWatcher = new FileSystemWatcher(SettingsManager.DataPath, "SynchReports.xml");
            fileWatcher.IncludeSubdirectories = false;
            fileWatcher.NotifyFilter = NotifyFilters.LastWrite;
            fileWatcher.Changed += this.fileWatcher_Changed;
            fileWatcher.EnableRaisingEvents = true;
            // Any write to this file ends the application through killWatcher_Changed.
            killWatcher = new FileSystemWatcher(SettingsManager.DataPath, "lbipc.dat");
            killWatcher.IncludeSubdirectories = false;
            killWatcher.NotifyFilter = NotifyFilters.LastWrite;
            killWatcher.Changed += this.killWatcher_Changed;
            killWatcher.EnableRaisingEvents = true;
            InitUpdateWatcher();
            Microsoft.Win32.SystemEvents.PowerModeChanged+=new PowerModeChangedEventHandler(SystemEvents_PowerModeChanged);
            


            // The timer ticks every minute; timer_Tick is also called directly once so the
            // credential checks run during construction instead of a minute later.
            timer.Interval = MILLISECONDS_PER_MINUTE;
            timer.Tick += new EventHandler(this.timer_Tick);
            timer_Tick(this,null);
            timer.Start();

        }

        private void timer_Tick(object sender, EventArgs e)
        {
            // Re-evaluated each minute, so the credentials menu item follows setting changes
            // within a minute.
            this.menuShowCredentialsDialog.Visible = SettingsManager.IsEnterprise && SettingsManager.CredentialsRequired;
            if (SettingsManager.IsEnterprise && !NotifierGUI.HideCredentialsDialog)
            {
                checkCurrentUserIsDetected();
                checkPassword();
            }
        }

        /// <summary>
        /// With credentials required, validates the stored password of the current Windows user and
        /// prompts only users that are not local. Otherwise, on an enterprise first run, a detected
        /// redirected folder turns CredentialsRequired on and saves it, so later ticks take the
        /// first branch.
        /// </summary>
        private void checkPassword()
        {
            if (SettingsManager.CredentialsRequired)
            {
                // The credential manager is disposed when the using block ends, also after the
                // prompt closes.
                using (CredentialManager cman = new CredentialManager(SettingsManager.getCredentialsPath()))
                {
                    string username = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
                    string pass = cman.getPassword(username);
                    if (!ADServices.CredentialsValid(username, pass))
                    {
                        if (!ADServices.IsLocalUser(username))
                        {
                            this.ShowPasswordRequest(username);
                        }
                    }
                }
            }
            else if(FirstRun && SettingsManager.IsEnterprise)
            {
                // Only CommunicationException is caught; any other failure leaves this Tick
                // handler uncaught.
                try
                {
                    EnterpriseConfig conf = Communicator.GetEnterpriseConfig();
                    if (conf.DetectRedirectedFolder())
                    {
                        SettingsManager.CredentialsRequired = true;
                        SettingsManager.Save();
                    }
                    // FirstRun is cleared only after the enterprise config lookup returns, so the
                    // redirected-folder check runs once per process. If the lookup throws, the flag
                    // stays set and the next tick tries again.
                    FirstRun = false;
                }
                catch (CommunicationException)
                {
                }
            }
        }

        /// <summary>
        /// When the current user is missing from the settings user list, asks the monitor service
        /// to add it.
        /// </summary>
        private void checkCurrentUserIsDetected()
        {
            string username = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
            List<string> users = SettingsManager.getUsers();
            foreach (string user in users)
            {
                // The settings list holds the names lower-cased, so case is ignored. Until the list
                // contains the name, each tick asks the monitor service to add the user again.
                if(username.Equals(user, StringComparison.OrdinalIgnoreCase))
                    return;
            }
            // Failures from getMonitor or addUser are not caught here.
            IMonitorReceiver receiver = WCFRemote.getMonitor();
            receiver.addUser(username);
        }

        /// <summary>
        /// The form starts hidden; debug mode schedules the first update after 2 seconds, otherwise
        /// after STARTUP_DELAY.
        /// </summary>
        private void NotifierGUI_Load(object sender, EventArgs e)
        {
            HideGUI();
            if (debug)
            {
                updateTimer.Interval = 2000;
            }
            else
            {
                updateTimer.Interval = STARTUP_DELAY;
            }
            updateTimer.Start();
        }

        private void NotifierGUI_Shown(object sender, EventArgs e)
        {
            // Runs only for the first Shown event; the startup flag blocks later ones.
            if (startup)
            {
                if (!debug)
                    HideGUI();
                else
                    ShowGUI();
                startup = false;
            }
        }

        private void NotifierGUI_FormClosing(object sender, FormClosingEventArgs e)
        {
            // A user close, including btnClose, becomes a hide; other reasons such as
            // Application.Exit from KillGUI are not cancelled, so the form really closes.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                HideGUI();
            }
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Double-clicking the tray icon starts the external Welmelio program, not this form.
        /// </summary>
        private void notifyIcon_DoubleClick(object sender, EventArgs e)
        {
            ShowWelmelioGUI();
        }

        private void notifyIcon_BalloonTipClicked(object sender, EventArgs e)
        {
            // Uses the state set by the latest balloon; the default branch ignores any state
            // without an action here.
            switch (tipState)
            {
                default:
                    break;
                case BalloonTipState.ShowGUI:
                    ShowGUI();
                    break;
                case BalloonTipState.ShowWelmelioGUI:
                    ShowWelmelioGUI();
                    break;
                case BalloonTipState.ShowMyPages:
                    ShowMyPages();
                    break;
                case BalloonTipState.ShowReport:
                    ShowWelmelioReport();
                    break;
                case BalloonTipState.ShowUpdate:
                    ShowUpdateGUI();
                    break;
            }
        }

        private void updateTimer_Tick(object sender, EventArgs e)
        {
            UpdateInformation();
        }
        private void KillGUI()
        {
            // The tray icon is hidden before Application.Exit.
            this.notifyIcon.Visible = false;
            Application.Exit();
        }
        private void HideGUI()
        {
            // The border is removed and the taskbar entry dropped before hiding; ShowGUI restores
            // both.
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            ShowInTaskbar = false;
            this.Visible = false;
            this.Hide();
        }

        private void ShowGUI()
        {
            this.Visible = true;
            this.Show();
            ShowInTaskbar = true;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            // The designer starts the form minimized, so it is restored to Normal before
            // activation.
            if (this.WindowState == FormWindowState.Minimized)
                this.WindowState = FormWindowState.Normal;
            this.Activate();
            this.Refresh();
        }

        private void ShowMyPages()
        {
            try
            {
                // Opens the price list through the default URL handler; a failed start is ignored.
                System.Diagnostics.Process.Start("http://www.backup-vendor.example/priser.php");
            }
            catch (Exception)
            {
            }
        }
        private void ShowWelmelioInitialSetup()
        {
            try
            {
                // InstallPath is joined by plain concatenation, so it must end in a path
                // separator; the same holds for the other launches below.
                System.Diagnostics.Process.Start(SettingsManager.InstallPath + "WelmelioGUI.exe","-enterpriseSetup");
            }
            catch (Exception)
            {
            }
        }
        private void ShowPasswordRequest(string username)
        {
            // At most one credential dialog at a time: ShowDialog keeps pumping messages, so the
            // minute timer still ticks while it is open, and this check stops a second copy.
            bool exists = Application.OpenForms.OfType<CredentialDialog>().Any();
            if (!exists)
            {
                using (CredentialManager cman = new CredentialManager(SettingsManager.getCredentialsPath()))
                {
                    CredentialDialog dialog = new CredentialDialog(username, cman);
                    dialog.ShowDialog();
                }
            }
        }
        private void ShowWelmelioGUI()
        {
            try
            {
                System.Diagnostics.Process.Start(SettingsManager.InstallPath + "WelmelioGUI.exe");
            }
            catch (Exception)
            {
            }
        }
        private void ShowWelmelioReport()
        {
            try
            {
                System.Diagnostics.Process.Start(SettingsManager.InstallPath + "WelmelioGUI.exe","-showreport");
            }
            catch (Exception)
            {
            }
        }
        private void ShowUpdateGUI()
        {
            AutoUpdaterAskMeFirstDialog askDialog = new AutoUpdaterAskMeFirstDialog();
            askDialog.ShowInTaskbar = true;
            DialogResult res = askDialog.ShowDialog();
            if (res == System.Windows.Forms.DialogResult.OK)
            {

                // Sends the update-check command only when the service is running; nothing here
                // catches a failure to reach the service.
                ServiceController ctrl = new ServiceController("BelroVo");
                if (ctrl.Status == ServiceControllerStatus.Running)
                {
                    ctrl.ExecuteCommand((int)CustomCommands.CheckForUpdates);
                }
                ctrl.Close();
            }
        }

        #region ContextMenu
        private void menuOpenGUI_Click(object sender, EventArgs e)
        {
            ShowGUI();
        }
        private void menuOpenWelmelioGUI_Click(object sender, EventArgs e)
        {
            ShowWelmelioGUI();
        }
        private void menuShowWelmelioReport_Click(object sender, EventArgs e)
        {
            ShowWelmelioReport();
        }
        private void menuClose_Click(object sender, EventArgs e)
        {
            // The warning is shown only when no automatic update method is configured; otherwise
            // the menu closes at once.
            if (Welmelio.Common.Settings.SettingsManager.AutoUpdaterMethod == AutoUpdaterMethod.None)
            {
                DialogResult res = MessageBox.Show("Om du stänger av Welmelio Notifier kommer du inte att meddelas när uppdateringar finns tillgänglig." + Environment.NewLine + "Vill du verkligen stänga Welmelio Notifier?", "Varning", MessageBoxButtons.YesNo,MessageBoxIcon.Warning);
                if (res == DialogResult.Yes)
                {
                    KillGUI();
                }
            }
            else
            {
                KillGUI();
            }
        }
        private void menuShowCredentialsDialog_Click(object sender, EventArgs e)
        {
            // The menu item is visible only for enterprise installs that require credentials (see
            // timer_Tick).
            string username = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
            ShowPasswordRequest(username);
        }
        #endregion

        private void SettingChanged(object sender, EventArgs e)
        {

            // Settings can change on another thread, so the handler re-enters itself on the UI
            // thread.
            if (this.InvokeRequired)
            {
                this.Invoke(new EventHandler(this.SettingChanged), sender, e);
                return;
            }
            InitUpdateWatcher();
            // Stopping before the refresh and starting after it makes the next scheduled update a
            // full hour after this one, since UpdateInformation sets the interval.
            updateTimer.Stop();
            UpdateInformation();
            updateTimer.Start();
        }

        private void fileWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            // The balloon is shown from the UI thread; from the watcher's thread it never appears.
            if (this.InvokeRequired)
            {
                this.Invoke(new FileSystemEventHandler(this.fileWatcher_Changed), sender, e);
                return;
            }
            // Set before the balloon, so clicking it opens the report.
            this.tipState = BalloonTipState.ShowReport;
            SynchReportManager.Instance.LoadFromXml();
            SynchReport report = SynchReportManager.Instance.GetLatestReport();
            // The message says how many error details the latest report has, or that it has none.
            List<ReportDetail> errorList = report.getDetailsByType(ReportDetail.DetailType.Error);
            string msg;
            if (errorList.Count > 0)
                msg = "Backup genomförd med " + errorList.Count.ToString() + " fel\n";
            else
                msg = "Backup genomförd  utan fel\n";

            msg += "Klicka här för att se en fullständig rapport.";
            this.notifyIcon.ShowBalloonTip(5000, "Backup genomförd", msg, ToolTipIcon.Info);
            Log.Instance.WriteLine(LogLevel.Info, "Backup genomförd");
        }

        private void killWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            // Watcher events arrive on another thread; KillGUI is run on the UI thread.
            if (this.InvokeRequired)
            {
                this.Invoke(new FileSystemEventHandler(this.killWatcher_Changed), sender, e);
                return;
            }
            this.KillGUI();
        }
        private void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            // Updates pause on suspend; on resume the next refresh comes after two minutes, then
            // UpdateInformation returns the interval to hourly.
            if (e.Mode == PowerModes.Suspend)
            {
                this.updateTimer.Stop();
            }
            else if (e.Mode == PowerModes.Resume)
            {
                this.updateTimer.Interval = STARTUP_DELAY;
                this.updateTimer.Start();
            }
        }

        private void InitUpdateWatcher()
        {
            // The previous wrapper is disposed before a new one with fresh handlers replaces it.
            if (restartWrapper != null)
                restartWrapper.Dispose();
            restartWrapper = new RestartWrapper();
            restartWrapper.UpdateAvailable += new EventHandler(this.restartWrapper_UpdateAvailable);
            restartWrapper.RestartSelf += new EventHandler(this.restartWrapper_RestartSelf);
        }

        private void restartWrapper_RestartSelf(object sender,EventArgs e)
        {
            // Starts the restart helper from the temp folder, then exits the process at once with
            // code 0, without passing through FormClosing.
            restartWrapper.RunRestartWrapper(Path.GetTempPath(), "WelmelioNotifier.exe", null, false, false);
            Environment.Exit(0);
        }

        private void restartWrapper_UpdateAvailable(object sender, EventArgs e)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new EventHandler(this.restartWrapper_UpdateAvailable), sender, e);
                return;
            }
            this.tipState = BalloonTipState.ShowUpdate;
            this.notifyIcon.ShowBalloonTip(5000, "Updatering tillgänglig", "Klicka här för att starta uppdatering av Welmelio.", ToolTipIcon.Info);
            Log.Instance.WriteLine(LogLevel.Info, "Uppdatering tillgänglig");
        }

        private void UpdateInformation()
        {
            try
            {
                // Set first, so even when a call below fails the next attempt comes an hour later.
                this.updateTimer.Interval = UPDATE_INTERVAL;
                this.lValueLicenseNumber.Text = SettingsManager.License;
                SettingsManager.AddUserIfNotExist(WindowsIdentity.GetCurrent().Name.ToString());
                // A CommunicationException from any call below stops the remaining steps: labels
                // set earlier keep new values, later ones keep old values. Other exception types
                // are not caught.
                if (SettingsManager.IsEnterprise)
                {
                    EnterpriseConfig conf = Communicator.GetEnterpriseConfig();
                }
                Communicator.VerifyClient();
                Communicator.GetHomeServer();
                Communicator.GetLicenseLimit(out this.dataLimit, out this.historyLimit, out this.expireDate);
                // ToLocalTime treats Utc and Unspecified kinds as UTC before converting.
                expireDate = expireDate.ToLocalTime();
                this.lValueValidUntil.Text = expireDate.Date.ToLongDateString();
                this.lValueDataLimit.Text = dataLimit.GetSize();
                this.lValueHistoryLimit.Text = historyLimit.GetSize();
                Communicator.GetCurrentUsage(out activeSize, out historySize);
                this.lValueActive.Text = activeSize.GetSize(dataLimit);
                this.lValueHistory.Text = historySize.GetSize(historyLimit);

                // Days truncates toward zero: 12 hours past expiry gives 0, so that case gets the
                // under-15-days balloon, and only a full day past gives a negative value. 14 days
                // 23 hours left gives 14 and a balloon; 15 days 1 hour gives 15 and none. The
                // balloon repeats on every hourly run.
                TimeSpan diff = expireDate - DateTime.Now;
                if (diff.Days < 0)
                {
                    this.tipState = BalloonTipState.ShowMyPages;
                    this.notifyIcon.ShowBalloonTip(15000, "VARNING!", "Din licens gick ut " + expireDate.Date.ToString() + Environment.NewLine + "Kontakta din återförsäljare eller Pelsavel för att förnya licensen (klicka här för prislista)." + Environment.NewLine + "Annars sker ingen backup", ToolTipIcon.Warning);
                }
                else if (diff.Days < 15)
                {
                    this.tipState = BalloonTipState.ShowMyPages;
                    this.notifyIcon.ShowBalloonTip(15000, "Viktig information", "Det är mindre än 15 dagar till licensen går ut." + Environment.NewLine + "Kontakta din återförsäljare eller Pelsavel för att förnya licensen (klicka här för prislista).", ToolTipIcon.Info);
                }

            }
            catch (CommunicationException)
            {
                // A failed contact shows an error balloon whose click opens this form.
                this.tipState = BalloonTipState.ShowGUI;
                this.notifyIcon.ShowBalloonTip(15000, "VARNING!", "Kunde ej kontakta Welmelio", System.Windows.Forms.ToolTipIcon.Error);
            }
        }
    }
}
