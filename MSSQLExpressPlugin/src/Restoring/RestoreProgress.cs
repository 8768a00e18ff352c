/*
 * Runs one restore of a RestoreMananger and shows its progress. The manager starts when the form
 * loads. Each Progressing event comes from the restore thread and is posted to the UI thread,
 * which refreshes five bars and a status line from rm.progress. The user picks a file path, a
 * database name or both, and the restore button writes them into the shared progress object and
 * sets doRestoreNow. The abort button or closing the window sets abort instead. Once the manager
 * reports restoreManagerDone, the form unsubscribes, shows an error if nothing was restored and
 * closes with OK or Cancel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MSSQLExpressPlugin.Restoring
{
    /// <summary>
    /// Starts the RestoreMananger when shown, shows its progress, takes the target file and/or
    /// database and closes when the restore is done or aborted.
    /// </summary>
    class RestoreProgress : Form
    {
        /// <summary>
        /// The number of captions sets how many bars exist, and bar i always shows
        /// progress.values[i], so both lists must stay in the same order.
        /// </summary>
        private static readonly string[] steps = { "Hämtar filmanifest", "Går igenom block", "Hämtar blockmanifest", "Hämtar blockdata", "Återskapar databasfilen" };
        private RestoreMananger rm;
        private ProgressBar[] bars = new ProgressBar[steps.Length];
        private Label lblStatus = new Label();
        private CheckBox chkFile = new CheckBox();
        private TextBox txtFile = new TextBox();
        private Button btnBrowse = new Button();
        private CheckBox chkDatabase = new CheckBox();
        private TextBox txtDatabase = new TextBox();
        private Button btnRestore = new Button();
        private Button btnAbort = new Button();

        public RestoreProgress(RestoreMananger rm)
        {
            this.rm = rm;
            InitializeComponent();
            // Subscribed after the controls exist, because showProgress writes to the bars. The
            // handler is removed again in showProgress once the restore is done.
            this.rm.Progressing += new EventHandler(rm_Progressing);
        }

        private void InitializeComponent()
        {
            this.Text = "Återställ databas";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.ClientSize = new Size(420, 300);
            int y = 10;
            for (int i = 0; i < steps.Length; i++)
            {
                Label label = new Label();
                label.Text = steps[i];
                label.SetBounds(10, y + 3, 150, 20);
                bars[i] = new ProgressBar();
                bars[i].SetBounds(165, y, 245, 20);
                this.Controls.Add(label);
                this.Controls.Add(bars[i]);
                y += 28;
            }
            lblStatus.Name = "lblStatus";
            lblStatus.SetBounds(10, y, 400, 20);
            y += 30;
            chkFile.Name = "chkFile";
            chkFile.Text = "Återställ till fil:";
            chkFile.SetBounds(10, y, 150, 22);
            txtFile.Name = "txtFile";
            txtFile.SetBounds(165, y, 160, 22);
            btnBrowse.Text = "Bläddra...";
            btnBrowse.SetBounds(330, y, 80, 23);
            btnBrowse.Click += new EventHandler(btnBrowse_Click);
            y += 30;
            chkDatabase.Name = "chkDatabase";
            chkDatabase.Text = "Återställ som databas:";
            chkDatabase.SetBounds(10, y, 150, 22);
            txtDatabase.Name = "txtDatabase";
            txtDatabase.SetBounds(165, y, 245, 22);
            y += 40;
            btnRestore.Name = "btnRestore";
            btnRestore.Text = "Återställ";
            btnRestore.SetBounds(230, y, 85, 25);
            btnRestore.Click += new EventHandler(btnRestore_Click);
            btnAbort.Name = "btnAbort";
            btnAbort.Text = "Avbryt";
            btnAbort.SetBounds(325, y, 85, 25);
            btnAbort.Click += new EventHandler(btnAbort_Click);
            this.Controls.AddRange(new Control[] { lblStatus, chkFile, txtFile, btnBrowse, chkDatabase, txtDatabase, btnRestore, btnAbort });
            this.Load += new EventHandler(RestoreProgress_Load);
            this.FormClosing += new FormClosingEventHandler(RestoreProgress_FormClosing);
        }

        private void RestoreProgress_Load(object sender, EventArgs e)
        {
            // Load runs after the window handle exists, so early Progressing events pass the
            // IsHandleCreated check instead of being dropped.
            rm.start();
        }

        /// <summary>
        /// Raised from the restore thread, so the form is updated on its own thread.
        /// </summary>
        private void rm_Progressing(object sender, EventArgs e)
        {
            try
            {
                // Events that arrive before the handle exists or after disposal are dropped.
                // BeginInvoke posts without waiting, so the restore thread never blocks on the UI.
                // The catch covers the handle going away between the check and the call.
                if (this.IsHandleCreated && !this.IsDisposed)
                {
                    this.BeginInvoke(new MethodInvoker(showProgress));
                }
            }
            catch (InvalidOperationException)
            {
            }
        }

        private void showProgress()
        {
            RestoreMananger.Progress_t progress = rm.progress;
            for (int i = 0; i < bars.Length; i++)
            {
                // Each value is a fraction. For example, 0.437 becomes 43 and 1.2 is clamped to
                // 100, so the bar's default range of 0 to 100 is never exceeded.
                bars[i].Value = (int)Math.Max(0, Math.Min(100, progress.values[i] * 100));
            }
            // Block counts are shown only after neededblocks is known, meaning not negative, and
            // only until the user starts the restore, so the status text set by btnRestore_Click
            // stays.
            if (progress.neededblocks >= 0 && !progress.doRestoreNow)
            {
                lblStatus.Text = "Blockfiler: " + progress.blocks_metadata_ok + " manifest och " + progress.blocks_data_ok + " data av " + progress.neededblocks;
            }
            // Several calls may be queued when the restore ends; only the first reports and closes.
            if (!progress.restoreManagerDone || this.IsDisposed || this.DialogResult != DialogResult.None)
            {
                return;
            }
            // Unsubscribing stops new postings. Calls already queued leave early at the
            // DialogResult check above.
            rm.Progressing -= new EventHandler(rm_Progressing);
            // A null restoredToFile without an abort is reported as a failed fetch of the backup.
            if (progress.restoredToFile == null && !progress.abort)
            {
                DatabasePluginBase.mainUI.ShowMessageBox("Säkerhetskopian kunde inte hämtas från servern.", "Återställning misslyckades", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            this.DialogResult = progress.abort ? DialogResult.Cancel : DialogResult.OK;
            this.Close();
        }

        private void btnBrowse_Click(object sender, EventArgs e)
        {
            SaveFileDialog dialog = new SaveFileDialog();
            dialog.Filter = "Databasbackup (*.bak)|*.bak|Alla filer (*.*)|*.*";
            if (DatabasePluginBase.mainUI.ShowDialog(dialog) == DialogResult.OK)
            {
                txtFile.Text = dialog.FileName;
                chkFile.Checked = true;
            }
        }

        /// <summary>
        /// The restore thread waits for doRestoreNow once the backup is fetched, so the targets may
        /// be given before or after that.
        /// </summary>
        private void btnRestore_Click(object sender, EventArgs e)
        {
            // An unchecked target counts as empty. A checked box whose text is only spaces is also
            // empty after Trim.
            string file = chkFile.Checked ? txtFile.Text.Trim() : "";
            string database = chkDatabase.Checked ? txtDatabase.Text.Trim() : "";
            if (file.Length == 0 && database.Length == 0)
            {
                DatabasePluginBase.mainUI.ShowMessageBox("Välj en fil och/eller en databas att återställa till.", "Återställ databas", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            rm.progress.doRestoreToFile = file;
            rm.progress.doRestoreToDatabase = database;
            // Set only after both targets are stored, since this is the flag the restore thread
            // waits for.
            rm.progress.doRestoreNow = true;
            btnRestore.Enabled = false;
            // The targets are locked so they cannot change after being handed over.
            chkFile.Enabled = txtFile.Enabled = btnBrowse.Enabled = chkDatabase.Enabled = txtDatabase.Enabled = false;
            lblStatus.Text = "Återställer...";
        }

        private void btnAbort_Click(object sender, EventArgs e)
        {
            // This only requests the abort. The form stays open until the manager reports done,
            // and showProgress then closes it with Cancel.
            rm.progress.abort = true;
            btnAbort.Enabled = false;
            lblStatus.Text = "Avbryter...";
        }

        /// <summary>
        /// Closing the window before the restore is done aborts it.
        /// </summary>
        private void RestoreProgress_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Once the restore is done, closing has no effect on the manager. Otherwise the abort
            // flag is set and the window closes without waiting for the restore thread.
            if (!rm.progress.restoreManagerDone)
            {
                rm.progress.abort = true;
            }
        }
    }
}
