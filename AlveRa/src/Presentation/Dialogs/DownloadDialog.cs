/*
 * Shows the progress of a DownloadDialogWorker and closes when the worker reports that it is done.
 * Either constructor builds the controls, creates the worker for a file list or for folders with
 * exclusions, and hooks the worker up. The worker starts when the window is first shown and is
 * aborted whenever the window closes. Worker events arrive on the worker's own thread and are
 * posted to the UI thread with BeginInvoke, while ShowMemoryBox and ShowMessageBox use the
 * blocking Invoke so the worker waits for the user's answer.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Welmelio.Common.IO;
using Welmelio.Common.Presentation;
using AlveRa.Presentation.Dialogs.DialogWorkers;

namespace AlveRa.Presentation.Dialogs
{
    /// <summary>
    /// Visar återskapningen som DownloadDialogWorker gör och stänger med OK när den är klar.
    /// </summary>
    public class DownloadDialog : Form
    {
        /// <summary>
        /// Created in a constructor and kept for the dialog's lifetime; its FileName, Information,
        /// Progress and Aborted values are read on the UI thread.
        /// </summary>
        private DownloadDialogWorker worker;

        private System.Windows.Forms.Label fileNameLabel;
        private System.Windows.Forms.Label informationLabel;
        private System.Windows.Forms.ProgressBar progressBar;
        private System.Windows.Forms.Button cancelButton;

        public DownloadDialog(FileSystemEntry localRoot, List<ListViewItemDescriptor> files, DateTime time)
        {
            this.InitializeComponent();
            this.worker = new DownloadDialogWorker(this, localRoot, files, time);
            this.InitializeWorker();
        }

        public DownloadDialog(List<FileSystemEntry> localRoots, List<TreeNodeDescriptor> folders, List<ulong?> excludeFolders, DateTime time)
        {
            this.InitializeComponent();
            this.worker = new DownloadDialogWorker(this, localRoots, folders, excludeFolders, time);
            this.InitializeWorker();
        }

        /// <summary>
        /// This must run after the worker exists, because it subscribes to the worker's events.
        /// </summary>
        private void InitializeWorker()
        {
            this.worker.FileNameChanged += new EventHandler(this.worker_Changed);
            this.worker.ProgressChanged += new EventHandler(this.worker_Changed);
            this.worker.InformationChanged += new EventHandler(this.worker_Changed);
            this.worker.DownloadDone += new EventHandler(this.worker_DownloadDone);
            // The worker asks through Invoke, so it starts once the window exists.
            this.Shown += delegate { this.worker.Start(); };
            // Every close, including the close box and the Close call in worker_DownloadDone, asks
            // the worker to abort.
            this.FormClosing += delegate { this.worker.Abort(); };
        }

        /// <summary>
        /// Anropas från arbetstråden.
        /// </summary>
        public MemoryBoxResult ShowMemoryBox(string text, string caption, MemoryBoxButtons buttons)
        {
            // On the worker thread, the call re-enters itself on the UI thread and blocks until
            // the box is closed.
            if (this.InvokeRequired)
                return (MemoryBoxResult)this.Invoke(new Func<string, string, MemoryBoxButtons, MemoryBoxResult>(this.ShowMemoryBox), text, caption, buttons);
            using (MemoryBox box = new MemoryBox(text, caption, buttons))
            {
                box.ShowDialog(this);
                // ShowDialog's return value is ignored; the answer comes from the box's Result.
                return box.Result;
            }
        }

        /// <summary>
        /// Anropas från arbetstråden.
        /// </summary>
        public DialogResult ShowMessageBox(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            // Same marshalling as ShowMemoryBox, so the worker blocks until the message box is
            // dismissed.
            if (this.InvokeRequired)
                return (DialogResult)this.Invoke(new ShowMessageBoxDelegate(this.ShowMessageBox), text, caption, buttons, icon);
            return MessageBox.Show(this, text, caption, buttons, icon);
        }

        private void worker_Changed(object sender, EventArgs e)
        {
            // Events can arrive after the window is gone or before its handle exists, when
            // BeginInvoke would throw, so they are dropped.
            if (this.IsDisposed || !this.IsHandleCreated)
                return;
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new EventHandler(this.worker_Changed), sender, e);
                return;
            }
            this.fileNameLabel.Text = this.worker.FileName;
            this.informationLabel.Text = this.worker.Information;
            // Progress is a fraction clamped to 0–1, then scaled to the bar's default 0–100 range
            // with truncation. For example, 0.457 gives 45, 1.2 gives 100 and -0.1 gives 0.
            this.progressBar.Value = (int)(Math.Max(0f, Math.Min(this.worker.Progress, 1f)) * 100);
        }

        private void worker_DownloadDone(object sender, EventArgs e)
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new EventHandler(this.worker_DownloadDone), sender, e);
                return;
            }
            // An aborted worker ends the dialog with Cancel, a finished one with OK.
            this.DialogResult = this.worker.Aborted ? DialogResult.Cancel : DialogResult.OK;
            this.Close();
        }

        /// <summary>
        /// The cancel button only aborts the worker and sets no DialogResult, so the window stays
        /// open until DownloadDone closes it.
        /// </summary>
        private void InitializeComponent()
        {
            this.fileNameLabel = new System.Windows.Forms.Label();
            this.informationLabel = new System.Windows.Forms.Label();
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.cancelButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            this.fileNameLabel.AutoEllipsis = true;
            this.fileNameLabel.Location = new System.Drawing.Point(12, 12);
            this.fileNameLabel.Size = new System.Drawing.Size(376, 20);
            this.progressBar.Location = new System.Drawing.Point(12, 36);
            this.progressBar.Size = new System.Drawing.Size(376, 20);
            this.informationLabel.Location = new System.Drawing.Point(12, 62);
            this.informationLabel.Size = new System.Drawing.Size(376, 20);
            this.cancelButton.Location = new System.Drawing.Point(313, 88);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Text = "Avbryt";
            this.cancelButton.Click += delegate { this.worker.Abort(); };
            this.ClientSize = new System.Drawing.Size(400, 123);
            this.Controls.Add(this.fileNameLabel);
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.informationLabel);
            this.Controls.Add(this.cancelButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Återskapar filer";
            this.ResumeLayout(false);
        }
    }
}
