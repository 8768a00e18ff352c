namespace Welmelio.UserInterface.Dialogs
{
	partial class SynchLogDialog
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
			this.reportLabel = new System.Windows.Forms.Label();
			this.reportChooser = new System.Windows.Forms.ComboBox();
			this.reportText = new System.Windows.Forms.TextBox();
			this.okButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// reportLabel
			// 
			this.reportLabel.AutoSize = true;
			this.reportLabel.Location = new System.Drawing.Point(9, 12);
			this.reportLabel.Name = "reportLabel";
			this.reportLabel.Text = "Backuprapport från:";
			// 
			// reportChooser
			// 
			this.reportChooser.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.reportChooser.Location = new System.Drawing.Point(130, 9);
			this.reportChooser.Name = "reportChooser";
			this.reportChooser.Size = new System.Drawing.Size(180, 21);
			this.reportChooser.TabIndex = 0;
			this.reportChooser.SelectedIndexChanged += new System.EventHandler(this.reportChooser_SelectedIndexChanged);
			// 
			// reportText
			// 
			this.reportText.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.reportText.BackColor = System.Drawing.SystemColors.Window;
			this.reportText.Location = new System.Drawing.Point(12, 38);
			this.reportText.Multiline = true;
			this.reportText.Name = "reportText";
			this.reportText.ReadOnly = true;
			this.reportText.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.reportText.Size = new System.Drawing.Size(560, 352);
			this.reportText.TabIndex = 1;
			this.reportText.WordWrap = false;
			// 
			// okButton
			// 
			this.okButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.okButton.Location = new System.Drawing.Point(497, 398);
			this.okButton.Name = "okButton";
			this.okButton.Size = new System.Drawing.Size(75, 23);
			this.okButton.TabIndex = 2;
			this.okButton.Text = "OK";
			this.okButton.UseVisualStyleBackColor = true;
			this.okButton.Click += new System.EventHandler(this.okButton_Click);
			// 
			// SynchLogDialog
			// 
			this.AcceptButton = this.okButton;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(584, 431);
			this.Controls.Add(this.reportLabel);
			this.Controls.Add(this.reportChooser);
			this.Controls.Add(this.reportText);
			this.Controls.Add(this.okButton);
			this.MinimizeBox = false;
			this.Name = "SynchLogDialog";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Backuprapporter";
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#endregion

		private System.Windows.Forms.Label reportLabel;
		private System.Windows.Forms.ComboBox reportChooser;
		private System.Windows.Forms.TextBox reportText;
		private System.Windows.Forms.Button okButton;
	}
}
