namespace MSSQLExpressPlugin.Dialogs
{
    partial class Configuration
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Configuration));
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.cbxWeekdayForFullBackup = new System.Windows.Forms.ComboBox();
            this.txtDays = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.boxSettings = new System.Windows.Forms.GroupBox();
            this.rdbFromServer = new System.Windows.Forms.RadioButton();
            this.rdbManual = new System.Windows.Forms.RadioButton();
            this.ImgLoder = new System.Windows.Forms.PictureBox();
            this.cmbSQLInstance = new System.Windows.Forms.ComboBox();
            this.btnSave = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.txtPassword = new System.Windows.Forms.TextBox();
            this.txtUsername = new System.Windows.Forms.TextBox();
            this.txtInstance = new System.Windows.Forms.TextBox();
            this.txtHostname = new System.Windows.Forms.TextBox();
            this.label5 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.btnClose = new System.Windows.Forms.Button();
            this.boxList = new System.Windows.Forms.GroupBox();
            this.btnRemove = new System.Windows.Forms.Button();
            this.btnAdd = new System.Windows.Forms.Button();
            this.lstConns = new System.Windows.Forms.ListBox();
            this.bgWorkerLoader = new System.ComponentModel.BackgroundWorker();
            this.groupBox1.SuspendLayout();
            this.boxSettings.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.ImgLoder)).BeginInit();
            this.boxList.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.cbxWeekdayForFullBackup);
            this.groupBox1.Controls.Add(this.txtDays);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Location = new System.Drawing.Point(12, 12);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(474, 49);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Schemaläggning";
            // 
            // cbxWeekdayForFullBackup
            // 
            this.cbxWeekdayForFullBackup.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbxWeekdayForFullBackup.FormattingEnabled = true;
            this.cbxWeekdayForFullBackup.Items.AddRange(new object[] {
            "Måndag",
            "Tisdag",
            "Onsdag",
            "Torsdag",
            "Fredag",
            "Lördag",
            "Söndag"});
            this.cbxWeekdayForFullBackup.Location = new System.Drawing.Point(303, 19);
            this.cbxWeekdayForFullBackup.Name = "cbxWeekdayForFullBackup";
            this.cbxWeekdayForFullBackup.Size = new System.Drawing.Size(163, 21);
            this.cbxWeekdayForFullBackup.TabIndex = 2;
            this.cbxWeekdayForFullBackup.SelectedIndexChanged += new System.EventHandler(this.cbxWeekdayForFullBackup_SelectedIndexChanged);
            // 
            // txtDays
            // 
            this.txtDays.Location = new System.Drawing.Point(410, 19);
            this.txtDays.Name = "txtDays";
            this.txtDays.Size = new System.Drawing.Size(56, 20);
            this.txtDays.TabIndex = 1;
            this.txtDays.Visible = false;
            this.txtDays.TextChanged += new System.EventHandler(this.txtDays_TextChanged);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(6, 22);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(163, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Veckodag för fullständig backup:";
            // 
            // boxSettings
            // 
            this.boxSettings.Controls.Add(this.rdbFromServer);
            this.boxSettings.Controls.Add(this.rdbManual);
            this.boxSettings.Controls.Add(this.ImgLoder);
            this.boxSettings.Controls.Add(this.cmbSQLInstance);
            this.boxSettings.Controls.Add(this.btnSave);
            this.boxSettings.Controls.Add(this.btnCancel);
            this.boxSettings.Controls.Add(this.txtPassword);
            this.boxSettings.Controls.Add(this.txtUsername);
            this.boxSettings.Controls.Add(this.txtInstance);
            this.boxSettings.Controls.Add(this.txtHostname);
            this.boxSettings.Controls.Add(this.label5);
            this.boxSettings.Controls.Add(this.label4);
            this.boxSettings.Controls.Add(this.label3);
            this.boxSettings.Controls.Add(this.label2);
            this.boxSettings.Location = new System.Drawing.Point(220, 67);
            this.boxSettings.Name = "boxSettings";
            this.boxSettings.Size = new System.Drawing.Size(266, 186);
            this.boxSettings.TabIndex = 2;
            this.boxSettings.TabStop = false;
            this.boxSettings.Text = "Inställningar";
            // 
            // rdbFromServer
            // 
            this.rdbFromServer.AutoSize = true;
            this.rdbFromServer.Location = new System.Drawing.Point(116, 19);
            this.rdbFromServer.Name = "rdbFromServer";
            this.rdbFromServer.Size = new System.Drawing.Size(100, 17);
            this.rdbFromServer.TabIndex = 14;
            this.rdbFromServer.Text = "Sök efter server";
            this.rdbFromServer.UseVisualStyleBackColor = true;
            this.rdbFromServer.CheckedChanged += new System.EventHandler(this.rdbFromServer_CheckedChanged);
            // 
            // rdbManual
            // 
            this.rdbManual.AutoSize = true;
            this.rdbManual.Checked = true;
            this.rdbManual.Location = new System.Drawing.Point(41, 20);
            this.rdbManual.Name = "rdbManual";
            this.rdbManual.Size = new System.Drawing.Size(65, 17);
            this.rdbManual.TabIndex = 13;
            this.rdbManual.TabStop = true;
            this.rdbManual.Text = "Manuellt";
            this.rdbManual.UseVisualStyleBackColor = true;
            this.rdbManual.CheckedChanged += new System.EventHandler(this.rdbManual_CheckedChanged);
            // 
            // ImgLoder
            // 
            this.ImgLoder.Image = ((System.Drawing.Image)(resources.GetObject("ImgLoder.Image")));
            this.ImgLoder.Location = new System.Drawing.Point(95, 42);
            this.ImgLoder.Name = "ImgLoder";
            this.ImgLoder.Size = new System.Drawing.Size(163, 109);
            this.ImgLoder.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.ImgLoder.TabIndex = 12;
            this.ImgLoder.TabStop = false;
            this.ImgLoder.Visible = false;
            // 
            // cmbSQLInstance
            // 
            this.cmbSQLInstance.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbSQLInstance.FormattingEnabled = true;
            this.cmbSQLInstance.Location = new System.Drawing.Point(95, 45);
            this.cmbSQLInstance.Name = "cmbSQLInstance";
            this.cmbSQLInstance.Size = new System.Drawing.Size(163, 21);
            this.cmbSQLInstance.TabIndex = 3;
            // 
            // btnSave
            // 
            this.btnSave.Location = new System.Drawing.Point(6, 157);
            this.btnSave.Name = "btnSave";
            this.btnSave.Size = new System.Drawing.Size(75, 23);
            this.btnSave.TabIndex = 11;
            this.btnSave.Text = "Testa";
            this.btnSave.UseVisualStyleBackColor = true;
            this.btnSave.Click += new System.EventHandler(this.btnSave_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Location = new System.Drawing.Point(183, 157);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 10;
            this.btnCancel.Text = "Avbryt";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // txtPassword
            // 
            this.txtPassword.Location = new System.Drawing.Point(95, 124);
            this.txtPassword.Name = "txtPassword";
            this.txtPassword.PasswordChar = '*';
            this.txtPassword.Size = new System.Drawing.Size(163, 20);
            this.txtPassword.TabIndex = 7;
            this.txtPassword.TextChanged += new System.EventHandler(this.txtPassword_TextChanged);
            // 
            // txtUsername
            // 
            this.txtUsername.Location = new System.Drawing.Point(95, 98);
            this.txtUsername.Name = "txtUsername";
            this.txtUsername.Size = new System.Drawing.Size(163, 20);
            this.txtUsername.TabIndex = 6;
            this.txtUsername.TextChanged += new System.EventHandler(this.txtUsername_TextChanged);
            // 
            // txtInstance
            // 
            this.txtInstance.Location = new System.Drawing.Point(95, 72);
            this.txtInstance.Name = "txtInstance";
            this.txtInstance.Size = new System.Drawing.Size(163, 20);
            this.txtInstance.TabIndex = 5;
            this.txtInstance.Visible = false;
            this.txtInstance.TextChanged += new System.EventHandler(this.txtInstance_TextChanged);
            // 
            // txtHostname
            // 
            this.txtHostname.Location = new System.Drawing.Point(95, 46);
            this.txtHostname.Name = "txtHostname";
            this.txtHostname.Size = new System.Drawing.Size(163, 20);
            this.txtHostname.TabIndex = 4;
            this.txtHostname.TextChanged += new System.EventHandler(this.txtHostname_TextChanged);
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(3, 128);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(54, 13);
            this.label5.TabIndex = 3;
            this.label5.Text = "Lösenord:";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(3, 102);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(82, 13);
            this.label4.TabIndex = 2;
            this.label4.Text = "Användarnamn:";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(3, 76);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(50, 13);
            this.label3.TabIndex = 1;
            this.label3.Text = "Databas:";
            this.label3.Visible = false;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(3, 50);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(62, 13);
            this.label2.TabIndex = 0;
            this.label2.Text = "Datornamn:";
            // 
            // btnClose
            // 
            this.btnClose.Location = new System.Drawing.Point(411, 259);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(75, 23);
            this.btnClose.TabIndex = 5;
            this.btnClose.Text = "Stäng";
            this.btnClose.UseVisualStyleBackColor = true;
            this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
            // 
            // boxList
            // 
            this.boxList.Controls.Add(this.btnRemove);
            this.boxList.Controls.Add(this.btnAdd);
            this.boxList.Controls.Add(this.lstConns);
            this.boxList.Location = new System.Drawing.Point(12, 67);
            this.boxList.Name = "boxList";
            this.boxList.Size = new System.Drawing.Size(202, 186);
            this.boxList.TabIndex = 6;
            this.boxList.TabStop = false;
            this.boxList.Text = "Sparade anslutningar";
            // 
            // btnRemove
            // 
            this.btnRemove.Location = new System.Drawing.Point(121, 157);
            this.btnRemove.Name = "btnRemove";
            this.btnRemove.Size = new System.Drawing.Size(75, 23);
            this.btnRemove.TabIndex = 7;
            this.btnRemove.Text = "Ta bort";
            this.btnRemove.UseVisualStyleBackColor = true;
            this.btnRemove.Click += new System.EventHandler(this.btnRemove_Click);
            // 
            // btnAdd
            // 
            this.btnAdd.Location = new System.Drawing.Point(6, 157);
            this.btnAdd.Name = "btnAdd";
            this.btnAdd.Size = new System.Drawing.Size(75, 23);
            this.btnAdd.TabIndex = 6;
            this.btnAdd.Text = "Lägg till";
            this.btnAdd.UseVisualStyleBackColor = true;
            this.btnAdd.Click += new System.EventHandler(this.btnAdd_Click);
            // 
            // lstConns
            // 
            this.lstConns.FormattingEnabled = true;
            this.lstConns.Location = new System.Drawing.Point(6, 19);
            this.lstConns.Name = "lstConns";
            this.lstConns.Size = new System.Drawing.Size(190, 134);
            this.lstConns.TabIndex = 5;
            this.lstConns.SelectedIndexChanged += new System.EventHandler(this.lstConns_SelectedIndexChanged);
            // 
            // bgWorkerLoader
            // 
            this.bgWorkerLoader.DoWork += new System.ComponentModel.DoWorkEventHandler(this.bgWorkerLoader_DoWork);
            this.bgWorkerLoader.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.bgWorkerLoader_RunWorkerCompleted);
            // 
            // Configuration
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(498, 296);
            this.ControlBox = false;
            this.Controls.Add(this.boxList);
            this.Controls.Add(this.btnClose);
            this.Controls.Add(this.boxSettings);
            this.Controls.Add(this.groupBox1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Configuration";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Konfiguration MS SQL Express";
            this.Load += new System.EventHandler(this.Configuration_Load);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.boxSettings.ResumeLayout(false);
            this.boxSettings.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.ImgLoder)).EndInit();
            this.boxList.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox txtDays;
        private System.Windows.Forms.GroupBox boxSettings;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox txtUsername;
        private System.Windows.Forms.TextBox txtInstance;
        private System.Windows.Forms.TextBox txtHostname;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.TextBox txtPassword;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Button btnClose;
        private System.Windows.Forms.Button btnSave;
        private System.Windows.Forms.GroupBox boxList;
        private System.Windows.Forms.Button btnRemove;
        private System.Windows.Forms.Button btnAdd;
        private System.Windows.Forms.ListBox lstConns;
        private System.Windows.Forms.ComboBox cbxWeekdayForFullBackup;
        private System.Windows.Forms.ComboBox cmbSQLInstance;
        private System.Windows.Forms.PictureBox ImgLoder;
        private System.ComponentModel.BackgroundWorker bgWorkerLoader;
        private System.Windows.Forms.RadioButton rdbFromServer;
        private System.Windows.Forms.RadioButton rdbManual;
    }
}
