/*
 * Modal yes/no question whose answer is read from Result after it closes, with optional buttons
 * that answer every remaining question at once.
 */
using System;
using System.Windows.Forms;

namespace AlveRa.Presentation.Dialogs
{
    /// <summary>
    /// Ja/Nej-fråga som med YesNoAll även kan besvaras för alla återstående frågor.
    /// </summary>
    public class MemoryBox : Form
    {
        /// <summary>
        /// Stays No when the window is closed without pressing a button, for example with the close
        /// box.
        /// </summary>
        private MemoryBoxResult result = MemoryBoxResult.No;

        private System.Windows.Forms.Label textLabel;
        private System.Windows.Forms.Button yesButton;
        private System.Windows.Forms.Button noButton;
        private System.Windows.Forms.Button allYesButton;
        private System.Windows.Forms.Button allNoButton;

        public MemoryBox(string text, string caption, MemoryBoxButtons buttons)
        {
            this.InitializeComponent();
            this.textLabel.Text = text;
            this.Text = caption;
            this.allYesButton.Visible = this.allNoButton.Visible = (buttons == MemoryBoxButtons.YesNoAll);
        }

        public MemoryBoxResult Result
        {
            get { return result; }
        }

        /// <summary>
        /// Every button closes the box with OK, so the choice is carried by result rather than by
        /// DialogResult.
        /// </summary>
        private void Answer(MemoryBoxResult answer)
        {
            this.result = answer;
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        private void InitializeComponent()
        {
            this.textLabel = new System.Windows.Forms.Label();
            this.yesButton = new System.Windows.Forms.Button();
            this.noButton = new System.Windows.Forms.Button();
            this.allYesButton = new System.Windows.Forms.Button();
            this.allNoButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            this.textLabel.Location = new System.Drawing.Point(12, 12);
            this.textLabel.Size = new System.Drawing.Size(376, 60);
            this.yesButton.Location = new System.Drawing.Point(12, 80);
            this.yesButton.Text = "Ja";
            this.yesButton.Click += delegate { this.Answer(MemoryBoxResult.Yes); };
            this.noButton.Location = new System.Drawing.Point(93, 80);
            this.noButton.Text = "Nej";
            this.noButton.Click += delegate { this.Answer(MemoryBoxResult.No); };
            this.allYesButton.Location = new System.Drawing.Point(174, 80);
            this.allYesButton.Size = new System.Drawing.Size(100, 23);
            this.allYesButton.Text = "Ja till alla";
            this.allYesButton.Click += delegate { this.Answer(MemoryBoxResult.AllYes); };
            this.allNoButton.Location = new System.Drawing.Point(280, 80);
            this.allNoButton.Size = new System.Drawing.Size(100, 23);
            this.allNoButton.Text = "Nej till alla";
            this.allNoButton.Click += delegate { this.Answer(MemoryBoxResult.AllNo); };
            this.ClientSize = new System.Drawing.Size(400, 115);
            this.Controls.Add(this.textLabel);
            this.Controls.Add(this.yesButton);
            this.Controls.Add(this.noButton);
            this.Controls.Add(this.allYesButton);
            this.Controls.Add(this.allNoButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.ResumeLayout(false);
        }
    }
}
