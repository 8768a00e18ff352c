/*
 * Edits the program's settings held in SettingsManager's static properties. The constructor fills
 * the controls through LoadSettings, and StoreSettings writes them back; only OK follows that with
 * SettingsManager.Save. The verify button stores the typed values so the licence check can run,
 * then reloads SettingsManager so unsaved edits do not stay in it. The update schedule is packed
 * into one DateTime whose fields mean different things for each method. LoadSettings and
 * StoreSettings must read and write that packing the same way.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using Welmelio.Common.Communication;
using Welmelio.Common.Settings;
using Welmelio.Common.LogSystem;

namespace Welmelio.UserInterface.Dialogs {
    /// <summary>
    /// Only Install changes the dialog in this code; Normal and Upgrade look and act the same.
    /// </summary>
    public enum SettingsDialogType {
        Normal,
        Install,
        Upgrade
    }

    /// <summary>
    /// Each value is cast to an int and used as the tab index, so the order must match the tab
    /// control's pages: License is 0 and Advanced is 4.
    /// </summary>
    public enum SettingsDialogTab {
        License,
        Connection,
        Schedule,
        BWLimit,
        Advanced
    }

    /// <summary>
    /// Shows SettingsManager's settings on five tabs and saves them with OK. In Install type it is
    /// the window of the install step.
    /// </summary>
    public partial class SettingsDialog : Form {
        private SettingsDialogType type;

        public SettingsDialog(SettingsDialogType type, SettingsDialogTab tab) {
            InitializeComponent();
            this.type = type;

            // In install mode the dialog stands alone, so it is centred and shown in the taskbar.
            if (type == SettingsDialogType.Install) {
                this.Text = "Welmelio - Installation";
                this.okButton.Text = "Slutför";
                this.ShowInTaskbar = true;
                this.StartPosition = FormStartPosition.CenterScreen;
            }

            this.LoadSettings();
            this.tabControl.SelectedIndex = (int)tab;
        }

        private void LoadSettings() {
            this.licenseBox.Text = SettingsManager.License;
            this.passwordBox.Text = SettingsManager.Password;

            this.useProxyBox.Checked = SettingsManager.UseProxy;
            this.proxyServerBox.Text = SettingsManager.ProxyServer;
            this.proxyUserBox.Text = SettingsManager.ProxyUser;
            this.proxyPasswordBox.Text = SettingsManager.ProxyPassword;
            this.loginServerBox.Text = SettingsManager.LoginServer;
            // Called directly so the proxy fields' enabled state is right even when setting
            // Checked raised no change event, as happens when it was already false.
            this.useProxyBox_CheckedChanged(this, EventArgs.Empty);

            // GetUpdateTime gives the interval as ticks for Time, and the hour, minute and (for
            // Weekly) the weekday number in Day for Daily and Weekly.
            DateTime updateTime = SettingsManager.GetUpdateTime();
            // Preset Monday and 04:00 so the schedule controls that are not selected still show
            // usable values.
            this.weekdayBox.SelectedIndex = 0;
            this.dailyTime.Value = this.weeklyTime.Value = DateTime.Today.AddHours(4);

            switch (SettingsManager.UpdateIntervalMethod) {
                case UpdateIntervalMethod.Manual:
                    this.manualRadio.Checked = true;
                    break;
                case UpdateIntervalMethod.Time:
                    this.intervalRadio.Checked = true;
                    // Dividing the ticks gives whole hours, truncated, so 90 minutes gives 1. The
                    // result is then clamped to the control's own range.
                    this.intervalHours.Value = Math.Max(this.intervalHours.Minimum, Math.Min(this.intervalHours.Maximum, updateTime.Ticks / TimeSpan.TicksPerHour));
                    break;
                case UpdateIntervalMethod.Daily:
                    this.dailyRadio.Checked = true;
                    this.dailyTime.Value = DateTime.Today.AddHours(updateTime.Hour).AddMinutes(updateTime.Minute);
                    break;
                case UpdateIntervalMethod.Weekly:
                    this.weeklyRadio.Checked = true;
                    // Monday is 1 and Sunday 7, as GetNextUpdate counts the weekdays.
                    this.weekdayBox.SelectedIndex = (updateTime.Day >= 7) ? 6 : updateTime.Day - 1;
                    this.weeklyTime.Value = DateTime.Today.AddHours(updateTime.Hour).AddMinutes(updateTime.Minute);
                    break;
                default:
                    this.defaultRadio.Checked = true;
                    break;
            }

            // The limit is kept as a factor of the measured speed, e.g. 0.5 for 50 %.
            if (SettingsManager.BandwidthLimitMethod == BandwidthLimitMethod.PercentEstimate) {
                this.limitRadio.Checked = true;
                // The factor is turned into a percent and clamped to 1–100: 1.2 shows as 100, and
                // 0.004 rounds to 0 and shows as 1.
                this.limitPercent.Value = Math.Max(1, Math.Min(100, (decimal)Math.Round(SettingsManager.BandwidthLimitValue * 100)));
            } else {
                this.noLimitRadio.Checked = true;
                // 50 is only the preset value shown while no limit is chosen.
                this.limitPercent.Value = 50;
            }

            this.useVSSBox.Checked = SettingsManager.UseVSS;
            this.showInSystrayBox.Checked = SettingsManager.ShowInSystray;

            // These indexes match the order of the array in StoreSettings: 0 is Automatic, 1 Ask
            // and 2 Never.
            switch (SettingsManager.AutoUpdaterMethod) {
                case AutoUpdaterMethod.Ask:
                    this.updateMethodBox.SelectedIndex = 1;
                    break;
                case AutoUpdaterMethod.Never:
                    this.updateMethodBox.SelectedIndex = 2;
                    break;
                default:
                    this.updateMethodBox.SelectedIndex = 0;
                    break;
            }
        }

        private void StoreSettings() {
            // The licence and server names are trimmed; passwords are kept exactly as typed.
            SettingsManager.License = this.licenseBox.Text.Trim();
            SettingsManager.Password = this.passwordBox.Text;

            SettingsManager.UseProxy = this.useProxyBox.Checked;
            SettingsManager.ProxyServer = this.proxyServerBox.Text.Trim();
            SettingsManager.ProxyUser = this.proxyUserBox.Text;
            SettingsManager.ProxyPassword = this.proxyPasswordBox.Text;
            SettingsManager.LoginServer = this.loginServerBox.Text.Trim();

            if (this.manualRadio.Checked) {
                SettingsManager.SetUpdateManual();
            } else if (this.intervalRadio.Checked) {
                SettingsManager.SetUpdateTime(TimeSpan.FromHours((double)this.intervalHours.Value));
            } else if (this.dailyRadio.Checked) {
                // The year and date carry no meaning here; only the hour and minute are used.
                SettingsManager.SetUpdateDaily(new DateTime(1, 1, 1, this.dailyTime.Value.Hour, this.dailyTime.Value.Minute, 0, DateTimeKind.Local));
            } else if (this.weeklyRadio.Checked) {
                int day = this.weekdayBox.SelectedIndex + 1;
                // The day of the month carries the weekday, 1 to 7; for example, index 6 gives day
                // 7, Sunday.
                SettingsManager.SetUpdateWeekly(new DateTime(1, 1, day, this.weeklyTime.Value.Hour, this.weeklyTime.Value.Minute, 0, DateTimeKind.Local));
            } else {
                SettingsManager.SetUpdateDefault();
            }

            if (this.limitRadio.Checked) {
                SettingsManager.SetBandwidthLimitPercentEstimate((double)this.limitPercent.Value / 100.0);
            } else {
                SettingsManager.SetBandwidthLimitNone();
            }

            SettingsManager.UseVSS = this.useVSSBox.Checked;

            if (this.showInSystrayBox.Checked != SettingsManager.ShowInSystray) {
                SettingsManager.ShowInSystray = this.showInSystrayBox.Checked;
            }

            // LoadSettings always selects an item, so the index here is 0 to 2 and matches this
            // order.
            AutoUpdaterMethod[] methods = { AutoUpdaterMethod.Automatic, AutoUpdaterMethod.Ask, AutoUpdaterMethod.Never };
            SettingsManager.AutoUpdaterMethod = methods[this.updateMethodBox.SelectedIndex];
        }

        /// <summary>
        /// Asks the server about the licence number and password; the answer is shown in the
        /// dialog and nothing else is changed by it.
        /// </summary>
        private void verifyButton_Click(object sender, EventArgs e) {
            // Copies the typed values into SettingsManager before the check; the finally block
            // reverses this by reloading the settings.
            this.StoreSettings();
            this.Cursor = Cursors.WaitCursor;

            try {
                LicenseStatus status = Communicator.VerifyClient();

                // Only the Valid flag is tested, so other flags set in the status do not change
                // the message.
                if ((status & LicenseStatus.Valid) == LicenseStatus.Valid) {
                    this.licenseStatusLabel.Text = "Licensen är giltig.";
                } else {
                    this.licenseStatusLabel.Text = "Licensen är inte giltig. Kontrollera licensnummer och lösenord.";
                }
            } catch (Exception ex) {
                Log.Instance.WriteLine(LogLevel.Info, "Licenskontroll misslyckades: " + ex.Message);
                this.licenseStatusLabel.Text = "Licensen kunde inte bekräftas:" + Environment.NewLine + ex.Message;
            } finally {
                // The typed values stay in the dialog only; OK stores them.
                SettingsManager.LoadSettings();
                this.Cursor = Cursors.Default;
            }
        }

        private void useProxyBox_CheckedChanged(object sender, EventArgs e) {
            this.proxyServerBox.Enabled = this.proxyUserBox.Enabled = this.proxyPasswordBox.Enabled = this.useProxyBox.Checked;
        }

        /// <summary>
        /// Closes also when the dialog is the program's main window (install step), where the
        /// button's DialogResult alone does not close it.
        /// </summary>
        private void cancelButton_Click(object sender, EventArgs e) {
            this.Close();
        }

        private void okButton_Click(object sender, EventArgs e) {
            this.StoreSettings();

            // If saving fails the dialog stays open with no DialogResult, but SettingsManager
            // already holds the new values in memory.
            try {
                SettingsManager.Save();
            } catch (Exception ex) {
                MessageBox.Show(this, "Inställningarna kunde inte sparas:" + Environment.NewLine + ex.Message, "Inställningar", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // DialogResult is set before Close so the caller of ShowDialog receives OK.
            this.DialogResult = DialogResult.OK;
            this.Close();
        }
    }
}
