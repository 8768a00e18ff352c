/*
 * Builds a fixed-size, centred prompt entirely in code; its DialogResult is the answer, with OK
 * meaning the update is to be installed now and Cancel meaning later.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace WelmelioNotifier.Dialogs
{
    /// <summary>
    /// Asks whether the available update is to be installed now; OK means yes.
    /// </summary>
    public class AutoUpdaterAskMeFirstDialog : Form
    {
        public AutoUpdaterAskMeFirstDialog()
        {
            Label lText = new Label();
            lText.Text = "En ny version av Welmelio finns tillgänglig." + Environment.NewLine + "Vill du uppdatera nu?";
            lText.Location = new Point(12, 12);
            lText.Size = new Size(300, 40);
            Button btnOk = new Button();
            btnOk.Text = "Uppdatera nu";
            // A DialogResult on the button is enough: clicking it closes the dialog with that
            // value, so no Click handler is needed.
            btnOk.DialogResult = DialogResult.OK;
            btnOk.Location = new Point(120, 60);
            btnOk.Size = new Size(95, 23);
            Button btnCancel = new Button();
            btnCancel.Text = "Senare";
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.Location = new Point(221, 60);
            btnCancel.Size = new Size(90, 23);
            this.Controls.AddRange(new Control[] { lText, btnOk, btnCancel });
            // Enter then presses the update button and Esc the later button, giving the same two
            // results from the keyboard.
            this.AcceptButton = btnOk;
            this.CancelButton = btnCancel;
            this.ClientSize = new Size(324, 95);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Icon = global::WelmelioNotifier.Properties.Resources.welmelio_icon_multi;
            this.Text = "Uppdatering tillgänglig";
        }
    }
}
