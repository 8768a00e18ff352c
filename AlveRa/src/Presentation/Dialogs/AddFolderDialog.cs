/*
 * Dialog for choosing one folder path, typed or picked with a folder browser, plus a user name and
 * password for network drives only. The caller sets Description and shows the dialog, then on OK
 * reads SelectedPaths and IncludeSubDirectories. OK stays disabled until the path field holds
 * non-blank text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace AlveRa.Presentation.Dialogs
{
    /// <summary>
    /// Väljer en katalog av given enhetstyp; nätverkskataloger kan ange inloggning.
    /// </summary>
    public class AddFolderDialog : Form
    {
        /// <summary>
        /// Fixed at construction; it decides which fields are shown and whether requiresLogin can
        /// be set.
        /// </summary>
        private DriveType driveType;

        private System.Windows.Forms.Label descriptionLabel;
        private System.Windows.Forms.TextBox pathTextBox;
        private System.Windows.Forms.Button browseButton;
        private System.Windows.Forms.CheckBox subDirsCheckBox;
        private System.Windows.Forms.Label userLabel;
        private System.Windows.Forms.TextBox userTextBox;
        private System.Windows.Forms.Label passwordLabel;
        private System.Windows.Forms.TextBox passwordTextBox;
        private System.Windows.Forms.Button okButton;
        private System.Windows.Forms.Button cancelButton;

        public AddFolderDialog(DriveType driveType)
        {
            this.driveType = driveType;
            this.InitializeComponent();
            // The credential fields are shown only for network drives and stay hidden for every
            // other drive type.
            this.userLabel.Visible = this.userTextBox.Visible = this.passwordLabel.Visible = this.passwordTextBox.Visible = (driveType == DriveType.Network);
        }

        /// <summary>
        /// Text shown at the top of the dialog, and also used as the folder browser's description.
        /// </summary>
        public string Description
        {
            get { return this.descriptionLabel.Text; }
            set { this.descriptionLabel.Text = value; }
        }

        public bool IncludeSubDirectories
        {
            get { return this.subDirsCheckBox.Checked; }
        }

        /// <summary>
        /// Each read builds a new one-element sequence from the current field values. Only the path
        /// is trimmed; the user name and password are taken as typed. requiresLogin is true only
        /// for a network drive with a non-empty user name, so a password without a user name never
        /// asks for login.
        /// </summary>
        public IEnumerable<GenericPath> SelectedPaths
        {
            get
            {
                GenericPath path = new GenericPath();
                path.path = this.pathTextBox.Text.Trim();
                path.username = this.userTextBox.Text;
                path.password = this.passwordTextBox.Text;
                path.requiresLogin = (this.driveType == DriveType.Network && path.username.Length > 0);
                return new GenericPath[] { path };
            }
        }

        /// <summary>
        /// The browser starts at the typed path, and its choice is written back only on OK. That
        /// write fires TextChanged, which enables the OK button.
        /// </summary>
        private void browseButton_Click(object sender, EventArgs e)
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = this.Description;
                dialog.SelectedPath = this.pathTextBox.Text;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    this.pathTextBox.Text = dialog.SelectedPath;
            }
        }

        /// <summary>
        /// The TextChanged handler wired here enables OK only for a non-blank trimmed path, which
        /// matters because OK starts disabled and is the AcceptButton.
        /// </summary>
        private void InitializeComponent()
        {
            this.descriptionLabel = new System.Windows.Forms.Label();
            this.pathTextBox = new System.Windows.Forms.TextBox();
            this.browseButton = new System.Windows.Forms.Button();
            this.subDirsCheckBox = new System.Windows.Forms.CheckBox();
            this.userLabel = new System.Windows.Forms.Label();
            this.userTextBox = new System.Windows.Forms.TextBox();
            this.passwordLabel = new System.Windows.Forms.Label();
            this.passwordTextBox = new System.Windows.Forms.TextBox();
            this.okButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            this.descriptionLabel.Location = new System.Drawing.Point(12, 12);
            this.descriptionLabel.Size = new System.Drawing.Size(376, 20);
            this.pathTextBox.Location = new System.Drawing.Point(12, 36);
            this.pathTextBox.Name = "pathTextBox";
            this.pathTextBox.Size = new System.Drawing.Size(295, 20);
            this.pathTextBox.TextChanged += delegate { this.okButton.Enabled = this.pathTextBox.Text.Trim().Length > 0; };
            this.browseButton.Location = new System.Drawing.Point(313, 34);
            this.browseButton.Text = "Bläddra...";
            this.browseButton.Click += new EventHandler(this.browseButton_Click);
            this.subDirsCheckBox.Checked = true;
            this.subDirsCheckBox.Location = new System.Drawing.Point(12, 62);
            this.subDirsCheckBox.Size = new System.Drawing.Size(376, 20);
            this.subDirsCheckBox.Text = "Inkludera underkataloger";
            this.userLabel.Location = new System.Drawing.Point(12, 91);
            this.userLabel.Size = new System.Drawing.Size(90, 20);
            this.userLabel.Text = "Användarnamn:";
            this.userTextBox.Location = new System.Drawing.Point(108, 88);
            this.userTextBox.Size = new System.Drawing.Size(280, 20);
            this.passwordLabel.Location = new System.Drawing.Point(12, 117);
            this.passwordLabel.Size = new System.Drawing.Size(90, 20);
            this.passwordLabel.Text = "Lösenord:";
            this.passwordTextBox.Location = new System.Drawing.Point(108, 114);
            this.passwordTextBox.Size = new System.Drawing.Size(280, 20);
            this.passwordTextBox.UseSystemPasswordChar = true;
            this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.okButton.Enabled = false;
            this.okButton.Location = new System.Drawing.Point(232, 144);
            this.okButton.Name = "okButton";
            this.okButton.Text = "Ok";
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(313, 144);
            this.cancelButton.Text = "Avbryt";
            this.AcceptButton = this.okButton;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(400, 179);
            this.Controls.Add(this.descriptionLabel);
            this.Controls.Add(this.pathTextBox);
            this.Controls.Add(this.browseButton);
            this.Controls.Add(this.subDirsCheckBox);
            this.Controls.Add(this.userLabel);
            this.Controls.Add(this.userTextBox);
            this.Controls.Add(this.passwordLabel);
            this.Controls.Add(this.passwordTextBox);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.cancelButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Lägg till katalog";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
