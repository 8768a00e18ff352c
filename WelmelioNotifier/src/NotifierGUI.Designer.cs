namespace WelmelioNotifier
{
    partial class NotifierGUI
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
        private System.Windows.Forms.Button btnClose;
        private System.Windows.Forms.NotifyIcon notifyIcon;
        private System.Windows.Forms.ContextMenuStrip systrayMenu;
        private System.Windows.Forms.ToolStripMenuItem menuOpenWelmelioGUI;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripMenuItem menuClose;
        private System.Windows.Forms.Timer updateTimer;
        private System.Windows.Forms.ToolStripMenuItem menuOpenGUI;
        private System.Windows.Forms.Label lHeaderLicenseInformation;
        private System.Windows.Forms.Label lHeaderValitUntil;
        private System.Windows.Forms.Label lValueValidUntil;
        private System.Windows.Forms.Label lHeaderDataLimit;
        private System.Windows.Forms.Label lValueDataLimit;
        private System.Windows.Forms.Label lHeaderUsage;
        private System.Windows.Forms.Label lHeaderActive;
        private System.Windows.Forms.Label lValueActive;
        private System.Windows.Forms.Label lHeaderHistory;
        private System.Windows.Forms.Label lValueHistory;
        private System.Windows.Forms.Label lHeaderLicenseNumber;
        private System.Windows.Forms.Label lValueLicenseNumber;
        private System.Windows.Forms.Label lHeaderHistoryLimit;
        private System.Windows.Forms.Label lValueHistoryLimit;
        private System.Windows.Forms.ToolStripMenuItem menuShowWelmelioReport;
        private System.Windows.Forms.ToolStripMenuItem menuShowCredentialsDialog;
        

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.lHeaderLicenseInformation = new System.Windows.Forms.Label();
            this.btnClose = new System.Windows.Forms.Button();
            this.lHeaderValitUntil = new System.Windows.Forms.Label();
            this.lValueValidUntil = new System.Windows.Forms.Label();
            this.lHeaderUsage = new System.Windows.Forms.Label();
            this.lHeaderDataLimit = new System.Windows.Forms.Label();
            this.lValueDataLimit = new System.Windows.Forms.Label();
            this.lHeaderActive = new System.Windows.Forms.Label();
            this.lValueActive = new System.Windows.Forms.Label();
            this.lHeaderHistory = new System.Windows.Forms.Label();
            this.lValueHistory = new System.Windows.Forms.Label();
            this.lHeaderLicenseNumber = new System.Windows.Forms.Label();
            this.lValueLicenseNumber = new System.Windows.Forms.Label();
            this.lHeaderHistoryLimit = new System.Windows.Forms.Label();
            this.lValueHistoryLimit = new System.Windows.Forms.Label();
            this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.systrayMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.menuOpenWelmelioGUI = new System.Windows.Forms.ToolStripMenuItem();
            this.menuShowWelmelioReport = new System.Windows.Forms.ToolStripMenuItem();
            this.menuOpenGUI = new System.Windows.Forms.ToolStripMenuItem();
            this.menuShowCredentialsDialog = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.menuClose = new System.Windows.Forms.ToolStripMenuItem();
            this.updateTimer = new System.Windows.Forms.Timer(this.components);
            this.tableLayoutPanel1.SuspendLayout();
            this.systrayMenu.SuspendLayout();
            this.SuspendLayout();
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.AutoSize = true;
            this.tableLayoutPanel1.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tableLayoutPanel1.ColumnCount = 2;
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tableLayoutPanel1.Controls.Add(this.lHeaderLicenseInformation, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.btnClose, 1, 10);
            this.tableLayoutPanel1.Controls.Add(this.lHeaderValitUntil, 0, 2);
            this.tableLayoutPanel1.Controls.Add(this.lValueValidUntil, 1, 2);
            this.tableLayoutPanel1.Controls.Add(this.lHeaderUsage, 0, 6);
            this.tableLayoutPanel1.Controls.Add(this.lHeaderDataLimit, 0, 3);
            this.tableLayoutPanel1.Controls.Add(this.lValueDataLimit, 1, 3);
            this.tableLayoutPanel1.Controls.Add(this.lHeaderActive, 0, 7);
            this.tableLayoutPanel1.Controls.Add(this.lValueActive, 1, 7);
            this.tableLayoutPanel1.Controls.Add(this.lHeaderHistory, 0, 8);
            this.tableLayoutPanel1.Controls.Add(this.lValueHistory, 1, 8);
            this.tableLayoutPanel1.Controls.Add(this.lHeaderLicenseNumber, 0, 1);
            this.tableLayoutPanel1.Controls.Add(this.lValueLicenseNumber, 1, 1);
            this.tableLayoutPanel1.Controls.Add(this.lHeaderHistoryLimit, 0, 4);
            this.tableLayoutPanel1.Controls.Add(this.lValueHistoryLimit, 1, 4);
            this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel1.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 11;
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 10F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 10F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel1.Size = new System.Drawing.Size(314, 213);
            this.tableLayoutPanel1.TabIndex = 2;
            // 
            // lHeaderLicenseInformation
            // 
            this.lHeaderLicenseInformation.AutoSize = true;
            this.tableLayoutPanel1.SetColumnSpan(this.lHeaderLicenseInformation, 2);
            this.lHeaderLicenseInformation.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lHeaderLicenseInformation.Location = new System.Drawing.Point(3, 3);
            this.lHeaderLicenseInformation.Margin = new System.Windows.Forms.Padding(3);
            this.lHeaderLicenseInformation.Name = "lHeaderLicenseInformation";
            this.lHeaderLicenseInformation.Size = new System.Drawing.Size(129, 16);
            this.lHeaderLicenseInformation.TabIndex = 2;
            this.lHeaderLicenseInformation.Text = "Licensinformation";
            // 
            // btnClose
            // 
            this.btnClose.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnClose.Location = new System.Drawing.Point(236, 187);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(75, 23);
            this.btnClose.TabIndex = 1;
            this.btnClose.Text = "Stäng";
            this.btnClose.UseVisualStyleBackColor = true;
            this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
            // 
            // lHeaderValitUntil
            // 
            this.lHeaderValitUntil.AutoSize = true;
            this.lHeaderValitUntil.Location = new System.Drawing.Point(3, 44);
            this.lHeaderValitUntil.Margin = new System.Windows.Forms.Padding(3);
            this.lHeaderValitUntil.Name = "lHeaderValitUntil";
            this.lHeaderValitUntil.Size = new System.Drawing.Size(53, 13);
            this.lHeaderValitUntil.TabIndex = 3;
            this.lHeaderValitUntil.Text = "Giltig tom.";
            // 
            // lValueValidUntil
            // 
            this.lValueValidUntil.AutoSize = true;
            this.lValueValidUntil.Location = new System.Drawing.Point(84, 44);
            this.lValueValidUntil.Margin = new System.Windows.Forms.Padding(3);
            this.lValueValidUntil.Name = "lValueValidUntil";
            this.lValueValidUntil.Size = new System.Drawing.Size(117, 13);
            this.lValueValidUntil.TabIndex = 4;
            this.lValueValidUntil.Text = "den 31 december 2030";
            // 
            // lHeaderUsage
            // 
            this.lHeaderUsage.AutoSize = true;
            this.lHeaderUsage.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lHeaderUsage.Location = new System.Drawing.Point(3, 111);
            this.lHeaderUsage.Margin = new System.Windows.Forms.Padding(3);
            this.lHeaderUsage.Name = "lHeaderUsage";
            this.lHeaderUsage.Size = new System.Drawing.Size(64, 16);
            this.lHeaderUsage.TabIndex = 7;
            this.lHeaderUsage.Text = "Utnyttjat";
            // 
            // lHeaderDataLimit
            // 
            this.lHeaderDataLimit.AutoSize = true;
            this.lHeaderDataLimit.Location = new System.Drawing.Point(3, 63);
            this.lHeaderDataLimit.Margin = new System.Windows.Forms.Padding(3);
            this.lHeaderDataLimit.Name = "lHeaderDataLimit";
            this.lHeaderDataLimit.Size = new System.Drawing.Size(48, 13);
            this.lHeaderDataLimit.TabIndex = 5;
            this.lHeaderDataLimit.Text = "Utrymme";
            // 
            // lValueDataLimit
            // 
            this.lValueDataLimit.AutoSize = true;
            this.lValueDataLimit.Location = new System.Drawing.Point(84, 63);
            this.lValueDataLimit.Margin = new System.Windows.Forms.Padding(3);
            this.lValueDataLimit.Name = "lValueDataLimit";
            this.lValueDataLimit.Size = new System.Drawing.Size(39, 13);
            this.lValueDataLimit.TabIndex = 6;
            this.lValueDataLimit.Text = "1,0 Gb";
            // 
            // lHeaderActive
            // 
            this.lHeaderActive.AutoSize = true;
            this.lHeaderActive.Location = new System.Drawing.Point(3, 133);
            this.lHeaderActive.Margin = new System.Windows.Forms.Padding(3);
            this.lHeaderActive.Name = "lHeaderActive";
            this.lHeaderActive.Size = new System.Drawing.Size(34, 13);
            this.lHeaderActive.TabIndex = 8;
            this.lHeaderActive.Text = "Aktivt";
            // 
            // lValueActive
            // 
            this.lValueActive.AutoSize = true;
            this.lValueActive.Location = new System.Drawing.Point(84, 133);
            this.lValueActive.Margin = new System.Windows.Forms.Padding(3);
            this.lValueActive.Name = "lValueActive";
            this.lValueActive.Size = new System.Drawing.Size(10, 13);
            this.lValueActive.TabIndex = 9;
            this.lValueActive.Text = "-";
            // 
            // lHeaderHistory
            // 
            this.lHeaderHistory.AutoSize = true;
            this.lHeaderHistory.Location = new System.Drawing.Point(3, 152);
            this.lHeaderHistory.Margin = new System.Windows.Forms.Padding(3);
            this.lHeaderHistory.Name = "lHeaderHistory";
            this.lHeaderHistory.Size = new System.Drawing.Size(42, 13);
            this.lHeaderHistory.TabIndex = 10;
            this.lHeaderHistory.Text = "Historik";
            // 
            // lValueHistory
            // 
            this.lValueHistory.AutoSize = true;
            this.lValueHistory.Location = new System.Drawing.Point(84, 152);
            this.lValueHistory.Margin = new System.Windows.Forms.Padding(3);
            this.lValueHistory.Name = "lValueHistory";
            this.lValueHistory.Size = new System.Drawing.Size(10, 13);
            this.lValueHistory.TabIndex = 11;
            this.lValueHistory.Text = "-";
            // 
            // lHeaderLicenseNumber
            // 
            this.lHeaderLicenseNumber.AutoSize = true;
            this.lHeaderLicenseNumber.Location = new System.Drawing.Point(3, 25);
            this.lHeaderLicenseNumber.Margin = new System.Windows.Forms.Padding(3);
            this.lHeaderLicenseNumber.Name = "lHeaderLicenseNumber";
            this.lHeaderLicenseNumber.Size = new System.Drawing.Size(75, 13);
            this.lHeaderLicenseNumber.TabIndex = 12;
            this.lHeaderLicenseNumber.Text = "Licensnummer";
            // 
            // lValueLicenseNumber
            // 
            this.lValueLicenseNumber.AutoSize = true;
            this.lValueLicenseNumber.Location = new System.Drawing.Point(84, 25);
            this.lValueLicenseNumber.Margin = new System.Windows.Forms.Padding(3);
            this.lValueLicenseNumber.Name = "lValueLicenseNumber";
            this.lValueLicenseNumber.Size = new System.Drawing.Size(10, 13);
            this.lValueLicenseNumber.TabIndex = 13;
            this.lValueLicenseNumber.Text = "-";
            // 
            // lHeaderHistoryLimit
            // 
            this.lHeaderHistoryLimit.AutoSize = true;
            this.lHeaderHistoryLimit.Location = new System.Drawing.Point(3, 82);
            this.lHeaderHistoryLimit.Margin = new System.Windows.Forms.Padding(3);
            this.lHeaderHistoryLimit.Name = "lHeaderHistoryLimit";
            this.lHeaderHistoryLimit.Size = new System.Drawing.Size(42, 13);
            this.lHeaderHistoryLimit.TabIndex = 14;
            this.lHeaderHistoryLimit.Text = "Historik";
            // 
            // lValueHistoryLimit
            // 
            this.lValueHistoryLimit.AutoSize = true;
            this.lValueHistoryLimit.Location = new System.Drawing.Point(84, 82);
            this.lValueHistoryLimit.Margin = new System.Windows.Forms.Padding(3);
            this.lValueHistoryLimit.Name = "lValueHistoryLimit";
            this.lValueHistoryLimit.Size = new System.Drawing.Size(39, 13);
            this.lValueHistoryLimit.TabIndex = 15;
            this.lValueHistoryLimit.Text = "1,0 Gb";
            // 
            // notifyIcon
            // 
            this.notifyIcon.ContextMenuStrip = this.systrayMenu;
            this.notifyIcon.Icon = global::WelmelioNotifier.Properties.Resources.welmelio_icon_multi;
            this.notifyIcon.Text = "WelmelioNotifier";
            this.notifyIcon.Visible = true;
            this.notifyIcon.BalloonTipClicked += new System.EventHandler(this.notifyIcon_BalloonTipClicked);
            this.notifyIcon.DoubleClick += new System.EventHandler(this.notifyIcon_DoubleClick);
            // 
            // systrayMenu
            // 
            this.systrayMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.menuOpenWelmelioGUI,
            this.menuShowWelmelioReport,
            this.menuOpenGUI,
            this.menuShowCredentialsDialog,
            this.toolStripSeparator1,
            this.menuClose});
            this.systrayMenu.Name = "systrayMenu";
            this.systrayMenu.Size = new System.Drawing.Size(192, 142);
            // 
            // menuOpenWelmelioGUI
            // 
            this.menuOpenWelmelioGUI.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold);
            this.menuOpenWelmelioGUI.Name = "menuOpenWelmelioGUI";
            this.menuOpenWelmelioGUI.Size = new System.Drawing.Size(191, 22);
            this.menuOpenWelmelioGUI.Text = "&Öppna Welmelio GUI";
            this.menuOpenWelmelioGUI.Click += new System.EventHandler(this.menuOpenWelmelioGUI_Click);
            // 
            // menuShowWelmelioReport
            // 
            this.menuShowWelmelioReport.Name = "menuShowWelmelioReport";
            this.menuShowWelmelioReport.Size = new System.Drawing.Size(191, 22);
            this.menuShowWelmelioReport.Text = "Se rapport";
            this.menuShowWelmelioReport.Click += new System.EventHandler(this.menuShowWelmelioReport_Click);
            // 
            // menuOpenGUI
            // 
            this.menuOpenGUI.Name = "menuOpenGUI";
            this.menuOpenGUI.Size = new System.Drawing.Size(191, 22);
            this.menuOpenGUI.Text = "Visa licensinformation";
            this.menuOpenGUI.Click += new System.EventHandler(this.menuOpenGUI_Click);
            // 
            // menuShowCredentialsDialog
            // 
            this.menuShowCredentialsDialog.Name = "menuShowCredentialsDialog";
            this.menuShowCredentialsDialog.Size = new System.Drawing.Size(191, 22);
            this.menuShowCredentialsDialog.Text = "Visa Inloggning";
            this.menuShowCredentialsDialog.Visible = false;
            this.menuShowCredentialsDialog.Click += new System.EventHandler(this.menuShowCredentialsDialog_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(188, 6);
            // 
            // menuClose
            // 
            this.menuClose.Name = "menuClose";
            this.menuClose.Size = new System.Drawing.Size(191, 22);
            this.menuClose.Text = "&Stäng";
            this.menuClose.Click += new System.EventHandler(this.menuClose_Click);
            // 
            // updateTimer
            // 
            this.updateTimer.Interval = 3600000;
            this.updateTimer.Tick += new System.EventHandler(this.updateTimer_Tick);
            // 
            // NotifierGUI
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSize = true;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.ClientSize = new System.Drawing.Size(314, 213);
            this.Controls.Add(this.tableLayoutPanel1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = global::WelmelioNotifier.Properties.Resources.welmelio_icon_multi;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(320, 220);
            this.Name = "NotifierGUI";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Welmelio Notifier";
            this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.NotifierGUI_FormClosing);
            this.Load += new System.EventHandler(this.NotifierGUI_Load);
            this.Shown += new System.EventHandler(this.NotifierGUI_Shown);
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel1.PerformLayout();
            this.systrayMenu.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
            
        }


        #endregion
    }
}
