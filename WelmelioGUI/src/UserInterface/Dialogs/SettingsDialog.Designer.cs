namespace Welmelio.UserInterface.Dialogs
{
	partial class SettingsDialog
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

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
			this.tabControl = new System.Windows.Forms.TabControl();
			this.licenseTab = new System.Windows.Forms.TabPage();
			this.connectionTab = new System.Windows.Forms.TabPage();
			this.scheduleTab = new System.Windows.Forms.TabPage();
			this.bandwidthTab = new System.Windows.Forms.TabPage();
			this.advancedTab = new System.Windows.Forms.TabPage();
			this.licenseLabel = new System.Windows.Forms.Label();
			this.licenseBox = new System.Windows.Forms.TextBox();
			this.passwordLabel = new System.Windows.Forms.Label();
			this.passwordBox = new System.Windows.Forms.TextBox();
			this.verifyButton = new System.Windows.Forms.Button();
			this.licenseStatusLabel = new System.Windows.Forms.Label();
			this.useProxyBox = new System.Windows.Forms.CheckBox();
			this.proxyServerLabel = new System.Windows.Forms.Label();
			this.proxyServerBox = new System.Windows.Forms.TextBox();
			this.proxyUserLabel = new System.Windows.Forms.Label();
			this.proxyUserBox = new System.Windows.Forms.TextBox();
			this.proxyPasswordLabel = new System.Windows.Forms.Label();
			this.proxyPasswordBox = new System.Windows.Forms.TextBox();
			this.loginServerLabel = new System.Windows.Forms.Label();
			this.loginServerBox = new System.Windows.Forms.TextBox();
			this.defaultRadio = new System.Windows.Forms.RadioButton();
			this.manualRadio = new System.Windows.Forms.RadioButton();
			this.intervalRadio = new System.Windows.Forms.RadioButton();
			this.intervalHours = new System.Windows.Forms.NumericUpDown();
			this.dailyRadio = new System.Windows.Forms.RadioButton();
			this.dailyTime = new System.Windows.Forms.DateTimePicker();
			this.weeklyRadio = new System.Windows.Forms.RadioButton();
			this.weekdayBox = new System.Windows.Forms.ComboBox();
			this.weeklyTime = new System.Windows.Forms.DateTimePicker();
			this.noLimitRadio = new System.Windows.Forms.RadioButton();
			this.limitRadio = new System.Windows.Forms.RadioButton();
			this.limitPercent = new System.Windows.Forms.NumericUpDown();
			this.useVSSBox = new System.Windows.Forms.CheckBox();
			this.showInSystrayBox = new System.Windows.Forms.CheckBox();
			this.updateMethodLabel = new System.Windows.Forms.Label();
			this.updateMethodBox = new System.Windows.Forms.ComboBox();
			this.okButton = new System.Windows.Forms.Button();
			this.cancelButton = new System.Windows.Forms.Button();
			this.tabControl.SuspendLayout();
			this.licenseTab.SuspendLayout();
			this.connectionTab.SuspendLayout();
			this.scheduleTab.SuspendLayout();
			this.bandwidthTab.SuspendLayout();
			this.advancedTab.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.intervalHours)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.limitPercent)).BeginInit();
			this.SuspendLayout();
			// 
			// tabControl
			// 
			this.tabControl.Controls.Add(this.licenseTab);
			this.tabControl.Controls.Add(this.connectionTab);
			this.tabControl.Controls.Add(this.scheduleTab);
			this.tabControl.Controls.Add(this.bandwidthTab);
			this.tabControl.Controls.Add(this.advancedTab);
			this.tabControl.Location = new System.Drawing.Point(8, 8);
			this.tabControl.Size = new System.Drawing.Size(404, 260);
			this.tabControl.Name = "tabControl";
			// 
			// licenseTab
			// 
			this.licenseTab.Controls.Add(this.licenseLabel);
			this.licenseTab.Controls.Add(this.licenseBox);
			this.licenseTab.Controls.Add(this.passwordLabel);
			this.licenseTab.Controls.Add(this.passwordBox);
			this.licenseTab.Controls.Add(this.verifyButton);
			this.licenseTab.Controls.Add(this.licenseStatusLabel);
			this.licenseTab.Padding = new System.Windows.Forms.Padding(3);
			this.licenseTab.Text = "Licens";
			this.licenseTab.UseVisualStyleBackColor = true;
			this.licenseTab.Name = "licenseTab";
			// 
			// connectionTab
			// 
			this.connectionTab.Controls.Add(this.useProxyBox);
			this.connectionTab.Controls.Add(this.proxyServerLabel);
			this.connectionTab.Controls.Add(this.proxyServerBox);
			this.connectionTab.Controls.Add(this.proxyUserLabel);
			this.connectionTab.Controls.Add(this.proxyUserBox);
			this.connectionTab.Controls.Add(this.proxyPasswordLabel);
			this.connectionTab.Controls.Add(this.proxyPasswordBox);
			this.connectionTab.Controls.Add(this.loginServerLabel);
			this.connectionTab.Controls.Add(this.loginServerBox);
			this.connectionTab.Padding = new System.Windows.Forms.Padding(3);
			this.connectionTab.Text = "Anslutning";
			this.connectionTab.UseVisualStyleBackColor = true;
			this.connectionTab.Name = "connectionTab";
			// 
			// scheduleTab
			// 
			this.scheduleTab.Controls.Add(this.defaultRadio);
			this.scheduleTab.Controls.Add(this.manualRadio);
			this.scheduleTab.Controls.Add(this.intervalRadio);
			this.scheduleTab.Controls.Add(this.intervalHours);
			this.scheduleTab.Controls.Add(this.dailyRadio);
			this.scheduleTab.Controls.Add(this.dailyTime);
			this.scheduleTab.Controls.Add(this.weeklyRadio);
			this.scheduleTab.Controls.Add(this.weekdayBox);
			this.scheduleTab.Controls.Add(this.weeklyTime);
			this.scheduleTab.Padding = new System.Windows.Forms.Padding(3);
			this.scheduleTab.Text = "Schema";
			this.scheduleTab.UseVisualStyleBackColor = true;
			this.scheduleTab.Name = "scheduleTab";
			// 
			// bandwidthTab
			// 
			this.bandwidthTab.Controls.Add(this.noLimitRadio);
			this.bandwidthTab.Controls.Add(this.limitRadio);
			this.bandwidthTab.Controls.Add(this.limitPercent);
			this.bandwidthTab.Padding = new System.Windows.Forms.Padding(3);
			this.bandwidthTab.Text = "Bandbredd";
			this.bandwidthTab.UseVisualStyleBackColor = true;
			this.bandwidthTab.Name = "bandwidthTab";
			// 
			// advancedTab
			// 
			this.advancedTab.Controls.Add(this.useVSSBox);
			this.advancedTab.Controls.Add(this.showInSystrayBox);
			this.advancedTab.Controls.Add(this.updateMethodLabel);
			this.advancedTab.Controls.Add(this.updateMethodBox);
			this.advancedTab.Padding = new System.Windows.Forms.Padding(3);
			this.advancedTab.Text = "Avancerat";
			this.advancedTab.UseVisualStyleBackColor = true;
			this.advancedTab.Name = "advancedTab";
			// 
			// licenseLabel
			// 
			this.licenseLabel.AutoSize = true;
			this.licenseLabel.Location = new System.Drawing.Point(12, 18);
			this.licenseLabel.Text = "Licensnummer:";
			this.licenseLabel.Name = "licenseLabel";
			// 
			// licenseBox
			// 
			this.licenseBox.Location = new System.Drawing.Point(120, 15);
			this.licenseBox.Size = new System.Drawing.Size(260, 20);
			this.licenseBox.Name = "licenseBox";
			// 
			// passwordLabel
			// 
			this.passwordLabel.AutoSize = true;
			this.passwordLabel.Location = new System.Drawing.Point(12, 48);
			this.passwordLabel.Text = "Lösenord:";
			this.passwordLabel.Name = "passwordLabel";
			// 
			// passwordBox
			// 
			this.passwordBox.Location = new System.Drawing.Point(120, 45);
			this.passwordBox.Size = new System.Drawing.Size(260, 20);
			this.passwordBox.UseSystemPasswordChar = true;
			this.passwordBox.Name = "passwordBox";
			// 
			// verifyButton
			// 
			this.verifyButton.Location = new System.Drawing.Point(120, 78);
			this.verifyButton.Size = new System.Drawing.Size(140, 23);
			this.verifyButton.Text = "Kontrollera licens";
			this.verifyButton.UseVisualStyleBackColor = true;
			this.verifyButton.Name = "verifyButton";
			this.verifyButton.Click += new System.EventHandler(this.verifyButton_Click);
			// 
			// licenseStatusLabel
			// 
			this.licenseStatusLabel.Location = new System.Drawing.Point(12, 112);
			this.licenseStatusLabel.Size = new System.Drawing.Size(370, 100);
			this.licenseStatusLabel.Name = "licenseStatusLabel";
			// 
			// useProxyBox
			// 
			this.useProxyBox.AutoSize = true;
			this.useProxyBox.Location = new System.Drawing.Point(12, 15);
			this.useProxyBox.Text = "Använd proxyserver";
			this.useProxyBox.UseVisualStyleBackColor = true;
			this.useProxyBox.Name = "useProxyBox";
			this.useProxyBox.CheckedChanged += new System.EventHandler(this.useProxyBox_CheckedChanged);
			// 
			// proxyServerLabel
			// 
			this.proxyServerLabel.AutoSize = true;
			this.proxyServerLabel.Location = new System.Drawing.Point(12, 48);
			this.proxyServerLabel.Text = "Proxyserver:";
			this.proxyServerLabel.Name = "proxyServerLabel";
			// 
			// proxyServerBox
			// 
			this.proxyServerBox.Location = new System.Drawing.Point(140, 45);
			this.proxyServerBox.Size = new System.Drawing.Size(240, 20);
			this.proxyServerBox.Name = "proxyServerBox";
			// 
			// proxyUserLabel
			// 
			this.proxyUserLabel.AutoSize = true;
			this.proxyUserLabel.Location = new System.Drawing.Point(12, 78);
			this.proxyUserLabel.Text = "Användarnamn:";
			this.proxyUserLabel.Name = "proxyUserLabel";
			// 
			// proxyUserBox
			// 
			this.proxyUserBox.Location = new System.Drawing.Point(140, 75);
			this.proxyUserBox.Size = new System.Drawing.Size(240, 20);
			this.proxyUserBox.Name = "proxyUserBox";
			// 
			// proxyPasswordLabel
			// 
			this.proxyPasswordLabel.AutoSize = true;
			this.proxyPasswordLabel.Location = new System.Drawing.Point(12, 108);
			this.proxyPasswordLabel.Text = "Lösenord:";
			this.proxyPasswordLabel.Name = "proxyPasswordLabel";
			// 
			// proxyPasswordBox
			// 
			this.proxyPasswordBox.Location = new System.Drawing.Point(140, 105);
			this.proxyPasswordBox.Size = new System.Drawing.Size(240, 20);
			this.proxyPasswordBox.UseSystemPasswordChar = true;
			this.proxyPasswordBox.Name = "proxyPasswordBox";
			// 
			// loginServerLabel
			// 
			this.loginServerLabel.AutoSize = true;
			this.loginServerLabel.Location = new System.Drawing.Point(12, 148);
			this.loginServerLabel.Text = "Inloggningsserver:";
			this.loginServerLabel.Name = "loginServerLabel";
			// 
			// loginServerBox
			// 
			this.loginServerBox.Location = new System.Drawing.Point(140, 145);
			this.loginServerBox.Size = new System.Drawing.Size(240, 20);
			this.loginServerBox.Name = "loginServerBox";
			// 
			// defaultRadio
			// 
			this.defaultRadio.AutoSize = true;
			this.defaultRadio.Location = new System.Drawing.Point(12, 12);
			this.defaultRadio.Text = "Standard (en gång per natt)";
			this.defaultRadio.UseVisualStyleBackColor = true;
			this.defaultRadio.Name = "defaultRadio";
			// 
			// manualRadio
			// 
			this.manualRadio.AutoSize = true;
			this.manualRadio.Location = new System.Drawing.Point(12, 40);
			this.manualRadio.Text = "Endast när jag startar den";
			this.manualRadio.UseVisualStyleBackColor = true;
			this.manualRadio.Name = "manualRadio";
			// 
			// intervalRadio
			// 
			this.intervalRadio.AutoSize = true;
			this.intervalRadio.Location = new System.Drawing.Point(12, 68);
			this.intervalRadio.Text = "Med jämna mellanrum, antal timmar:";
			this.intervalRadio.UseVisualStyleBackColor = true;
			this.intervalRadio.Name = "intervalRadio";
			// 
			// intervalHours
			// 
			this.intervalHours.Location = new System.Drawing.Point(250, 66);
			this.intervalHours.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
			this.intervalHours.Maximum = new decimal(new int[] { 168, 0, 0, 0 });
			this.intervalHours.Size = new System.Drawing.Size(60, 20);
			this.intervalHours.Value = new decimal(new int[] { 1, 0, 0, 0 });
			this.intervalHours.Name = "intervalHours";
			// 
			// dailyRadio
			// 
			this.dailyRadio.AutoSize = true;
			this.dailyRadio.Location = new System.Drawing.Point(12, 96);
			this.dailyRadio.Text = "Dagligen klockan:";
			this.dailyRadio.UseVisualStyleBackColor = true;
			this.dailyRadio.Name = "dailyRadio";
			// 
			// dailyTime
			// 
			this.dailyTime.CustomFormat = "HH:mm";
			this.dailyTime.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
			this.dailyTime.Location = new System.Drawing.Point(250, 94);
			this.dailyTime.ShowUpDown = true;
			this.dailyTime.Size = new System.Drawing.Size(70, 20);
			this.dailyTime.Name = "dailyTime";
			// 
			// weeklyRadio
			// 
			this.weeklyRadio.AutoSize = true;
			this.weeklyRadio.Location = new System.Drawing.Point(12, 124);
			this.weeklyRadio.Text = "Veckovis:";
			this.weeklyRadio.UseVisualStyleBackColor = true;
			this.weeklyRadio.Name = "weeklyRadio";
			// 
			// weekdayBox
			// 
			this.weekdayBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.weekdayBox.Items.AddRange(new object[] {
            "Måndag",
            "Tisdag",
            "Onsdag",
            "Torsdag",
            "Fredag",
            "Lördag",
            "Söndag"});
			this.weekdayBox.Location = new System.Drawing.Point(120, 122);
			this.weekdayBox.Size = new System.Drawing.Size(120, 21);
			this.weekdayBox.Name = "weekdayBox";
			// 
			// weeklyTime
			// 
			this.weeklyTime.CustomFormat = "HH:mm";
			this.weeklyTime.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
			this.weeklyTime.Location = new System.Drawing.Point(250, 122);
			this.weeklyTime.ShowUpDown = true;
			this.weeklyTime.Size = new System.Drawing.Size(70, 20);
			this.weeklyTime.Name = "weeklyTime";
			// 
			// noLimitRadio
			// 
			this.noLimitRadio.AutoSize = true;
			this.noLimitRadio.Location = new System.Drawing.Point(12, 12);
			this.noLimitRadio.Text = "Ingen begränsning";
			this.noLimitRadio.UseVisualStyleBackColor = true;
			this.noLimitRadio.Name = "noLimitRadio";
			// 
			// limitRadio
			// 
			this.limitRadio.AutoSize = true;
			this.limitRadio.Location = new System.Drawing.Point(12, 40);
			this.limitRadio.Text = "Använd högst ungefär (procent):";
			this.limitRadio.UseVisualStyleBackColor = true;
			this.limitRadio.Name = "limitRadio";
			// 
			// limitPercent
			// 
			this.limitPercent.Location = new System.Drawing.Point(250, 38);
			this.limitPercent.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
			this.limitPercent.Maximum = new decimal(new int[] { 100, 0, 0, 0 });
			this.limitPercent.Size = new System.Drawing.Size(60, 20);
			this.limitPercent.Value = new decimal(new int[] { 1, 0, 0, 0 });
			this.limitPercent.Name = "limitPercent";
			// 
			// useVSSBox
			// 
			this.useVSSBox.AutoSize = true;
			this.useVSSBox.Location = new System.Drawing.Point(12, 15);
			this.useVSSBox.Text = "Använd skuggkopior (VSS) för öppna filer";
			this.useVSSBox.UseVisualStyleBackColor = true;
			this.useVSSBox.Name = "useVSSBox";
			// 
			// showInSystrayBox
			// 
			this.showInSystrayBox.AutoSize = true;
			this.showInSystrayBox.Location = new System.Drawing.Point(12, 43);
			this.showInSystrayBox.Text = "Visa Welmelio i meddelandefältet";
			this.showInSystrayBox.UseVisualStyleBackColor = true;
			this.showInSystrayBox.Name = "showInSystrayBox";
			// 
			// updateMethodLabel
			// 
			this.updateMethodLabel.AutoSize = true;
			this.updateMethodLabel.Location = new System.Drawing.Point(12, 78);
			this.updateMethodLabel.Text = "Programuppdateringar:";
			this.updateMethodLabel.Name = "updateMethodLabel";
			// 
			// updateMethodBox
			// 
			this.updateMethodBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.updateMethodBox.Items.AddRange(new object[] {
            "Installera automatiskt",
            "Fråga först",
            "Aldrig"});
			this.updateMethodBox.Location = new System.Drawing.Point(150, 75);
			this.updateMethodBox.Size = new System.Drawing.Size(200, 21);
			this.updateMethodBox.Name = "updateMethodBox";
			// 
			// okButton
			// 
			this.okButton.Location = new System.Drawing.Point(256, 276);
			this.okButton.Size = new System.Drawing.Size(75, 23);
			this.okButton.Text = "OK";
			this.okButton.UseVisualStyleBackColor = true;
			this.okButton.Name = "okButton";
			this.okButton.Click += new System.EventHandler(this.okButton_Click);
			// 
			// cancelButton
			// 
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.Location = new System.Drawing.Point(337, 276);
			this.cancelButton.Size = new System.Drawing.Size(75, 23);
			this.cancelButton.Text = "Avbryt";
			this.cancelButton.UseVisualStyleBackColor = true;
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
			// 
			// SettingsDialog
			// 
			this.AcceptButton = this.okButton;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.cancelButton;
			this.ClientSize = new System.Drawing.Size(420, 308);
			this.Controls.Add(this.tabControl);
			this.Controls.Add(this.okButton);
			this.Controls.Add(this.cancelButton);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "SettingsDialog";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Inställningar";
			((System.ComponentModel.ISupportInitialize)(this.intervalHours)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.limitPercent)).EndInit();
			this.tabControl.ResumeLayout(false);
			this.licenseTab.ResumeLayout(false);
			this.licenseTab.PerformLayout();
			this.connectionTab.ResumeLayout(false);
			this.connectionTab.PerformLayout();
			this.scheduleTab.ResumeLayout(false);
			this.scheduleTab.PerformLayout();
			this.bandwidthTab.ResumeLayout(false);
			this.bandwidthTab.PerformLayout();
			this.advancedTab.ResumeLayout(false);
			this.advancedTab.PerformLayout();
			this.ResumeLayout(false);

		}

		#endregion

		private System.Windows.Forms.TabControl tabControl;
		private System.Windows.Forms.TabPage licenseTab;
		private System.Windows.Forms.TabPage connectionTab;
		private System.Windows.Forms.TabPage scheduleTab;
		private System.Windows.Forms.TabPage bandwidthTab;
		private System.Windows.Forms.TabPage advancedTab;
		private System.Windows.Forms.Label licenseLabel;
		private System.Windows.Forms.TextBox licenseBox;
		private System.Windows.Forms.Label passwordLabel;
		private System.Windows.Forms.TextBox passwordBox;
		private System.Windows.Forms.Button verifyButton;
		private System.Windows.Forms.Label licenseStatusLabel;
		private System.Windows.Forms.CheckBox useProxyBox;
		private System.Windows.Forms.Label proxyServerLabel;
		private System.Windows.Forms.TextBox proxyServerBox;
		private System.Windows.Forms.Label proxyUserLabel;
		private System.Windows.Forms.TextBox proxyUserBox;
		private System.Windows.Forms.Label proxyPasswordLabel;
		private System.Windows.Forms.TextBox proxyPasswordBox;
		private System.Windows.Forms.Label loginServerLabel;
		private System.Windows.Forms.TextBox loginServerBox;
		private System.Windows.Forms.RadioButton defaultRadio;
		private System.Windows.Forms.RadioButton manualRadio;
		private System.Windows.Forms.RadioButton intervalRadio;
		private System.Windows.Forms.NumericUpDown intervalHours;
		private System.Windows.Forms.RadioButton dailyRadio;
		private System.Windows.Forms.DateTimePicker dailyTime;
		private System.Windows.Forms.RadioButton weeklyRadio;
		private System.Windows.Forms.ComboBox weekdayBox;
		private System.Windows.Forms.DateTimePicker weeklyTime;
		private System.Windows.Forms.RadioButton noLimitRadio;
		private System.Windows.Forms.RadioButton limitRadio;
		private System.Windows.Forms.NumericUpDown limitPercent;
		private System.Windows.Forms.CheckBox useVSSBox;
		private System.Windows.Forms.CheckBox showInSystrayBox;
		private System.Windows.Forms.Label updateMethodLabel;
		private System.Windows.Forms.ComboBox updateMethodBox;
		private System.Windows.Forms.Button okButton;
		private System.Windows.Forms.Button cancelButton;
	}
}
