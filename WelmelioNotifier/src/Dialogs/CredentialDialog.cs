/*
 * Asks for one user's password and checks it with ADServices.CredentialsValid; only a password
 * that passes is stored with the CredentialManager and then passed to the monitor service over
 * WCF. A wrong password keeps the dialog open with the text selected for retyping. If the monitor
 * cannot be reached, a warning is logged and the dialog still closes with OK. Any other way of
 * closing sets NotifierGUI.HideCredentialsDialog.
 */
using System;
using System.Drawing;
using System.ServiceModel;
using System.Windows.Forms;
using Welmelio.Common.LogSystem;
using Welmelio.Common.Security;
using Welmelio.Common.Settings;
using WelmelioNotifier.MonitorWCF;

namespace WelmelioNotifier.Dialogs
{
    /// <summary>
    /// Asks for the password of a user whose folders need the user's credentials. A valid password
    /// is stored with the CredentialManager and handed to the monitor service.
    /// </summary>
    public class CredentialDialog : Form
    {
        private string user;
        private CredentialManager cman;
        /// <summary>
        /// This is a field, unlike the other controls, because btnOk_Click reads its text after the
        /// constructor has returned.
        /// </summary>
        private TextBox tbPassword = new TextBox();

        public CredentialDialog(string user, CredentialManager cman)
        {
            this.user = user;
            this.cman = cman;

            Label lText = new Label();
            lText.Text = "Welmelio behöver lösenordet för " + user + " för att kunna ta backup av dina mappar.";
            lText.Location = new Point(12, 12);
            lText.Size = new Size(300, 30);
            Label lPassword = new Label();
            lPassword.Text = "Lösenord";
            lPassword.Location = new Point(12, 50);
            lPassword.Size = new Size(80, 20);
            tbPassword.UseSystemPasswordChar = true;
            tbPassword.Location = new Point(95, 47);
            tbPassword.Size = new Size(217, 20);
            Button btnOk = new Button();
            btnOk.Text = "OK";
            btnOk.Location = new Point(156, 80);
            btnOk.Size = new Size(75, 23);
            // OK gets a Click handler instead of a DialogResult, so neither a click nor Enter (it
            // is the AcceptButton) closes the dialog until the password has passed the check.
            btnOk.Click += new EventHandler(this.btnOk_Click);
            Button btnCancel = new Button();
            btnCancel.Text = "Avbryt";
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.Location = new Point(237, 80);
            btnCancel.Size = new Size(75, 23);
            this.Controls.AddRange(new Control[] { lText, lPassword, tbPassword, btnOk, btnCancel });
            this.AcceptButton = btnOk;
            this.CancelButton = btnCancel;
            this.ClientSize = new Size(324, 115);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Icon = global::WelmelioNotifier.Properties.Resources.welmelio_icon_multi;
            this.Text = "Welmelio Inloggning";
            this.FormClosed += new FormClosedEventHandler(this.CredentialDialog_FormClosed);
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            string password = tbPassword.Text;
            if (!ADServices.CredentialsValid(user, password))
            {
                MessageBox.Show("Fel lösenord för " + user + ".", "Welmelio Inloggning", MessageBoxButtons.OK, MessageBoxIcon.Error);
                tbPassword.SelectAll();
                return;
            }
            // Stored before the monitor call, so the credentials stay saved even when the service
            // cannot be reached.
            cman.setCredentials(user, password);
            try
            {
                // The proxy serves this one call and is closed at once; an exception anywhere in
                // the block, including from getMonitor, lands in the catch below.
                IMonitorReceiver receiver = WCFRemote.getMonitor();
                receiver.addUserPassword(user, password);
                ((ICommunicationObject)receiver).Close();
            }
            catch (Exception ex)
            {
                Log.Instance.WriteLine(LogLevel.Warning, "Kunde ej lämna lösenordet till Welmelio Monitor: " + ex.Message);
            }
            // Setting DialogResult closes the dialog, and CredentialDialog_FormClosed checks for
            // this OK value to leave HideCredentialsDialog alone.
            this.DialogResult = DialogResult.OK;
        }

        private void CredentialDialog_FormClosed(object sender, FormClosedEventArgs e)
        {
            // A dismissed dialog is not shown again by the minute timer; the menu still opens it.
            if (this.DialogResult != DialogResult.OK)
                NotifierGUI.HideCredentialsDialog = true;
        }
    }
}
