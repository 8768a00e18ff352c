/*
 * Lets the user edit include and exclude filter lists stored as regular expressions, showing each
 * pattern as a wildcard whenever the converter can express it that way. The constructor copies
 * both lists from the settings and fills the boxes one pattern per line. OK maps the lines back:
 * an unchanged line keeps its original pattern, a new or edited line is converted from a wildcard,
 * and the dialog records whether anything changed. Cancel leaves the copied lists as they were
 * loaded.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using AlveRa.Settings;

namespace AlveRa.Presentation.Dialogs
{
    /// <summary>
    /// Redigerar inkluderings- och exkluderingsmönster, ett per rad, som jokertecken där det går.
    /// </summary>
    public class FilterDialog : Form
    {
        private WildcardConverter converter = new WildcardConverter();
        private List<string> includeFilters;
        private List<string> excludeFilters;
        /// <summary>
        /// Set by FromLines when either list differs from the one loaded, and never reset.
        /// </summary>
        private bool filtersChanged;

        private System.Windows.Forms.Label includeLabel;
        private System.Windows.Forms.TextBox includeTextBox;
        private System.Windows.Forms.Label excludeLabel;
        private System.Windows.Forms.TextBox excludeTextBox;
        private System.Windows.Forms.Button okButton;
        private System.Windows.Forms.Button cancelButton;

        public FilterDialog(string title, IFilterSettings settings)
        {
            this.InitializeComponent();
            this.Text = title;
            // These are copies, so this dialog does not change the settings' own lists.
            this.includeFilters = new List<string>(settings.IncludeList);
            this.excludeFilters = new List<string>(settings.ExcludeList);
            this.includeTextBox.Lines = this.ToLines(this.includeFilters);
            this.excludeTextBox.Lines = this.ToLines(this.excludeFilters);
        }

        public bool FiltersChanged
        {
            get { return filtersChanged; }
        }

        /// <summary>
        /// Returns the dialog's own list, not a copy; after Cancel it is the list as loaded.
        /// </summary>
        public List<string> GetIncludeFilters()
        {
            return includeFilters;
        }

        public List<string> GetExcludeFilters()
        {
            return excludeFilters;
        }

        private string[] ToLines(List<string> patterns)
        {
            List<string> lines = new List<string>();
            foreach (string pattern in patterns)
                lines.Add(converter.RegexpIsConvertable(pattern) ? converter.Regexp2Wildcard(pattern) : pattern);
            return lines.ToArray();
        }

        /// <summary>
        /// An unchanged line keeps its stored pattern; a new or edited line is read as a wildcard.
        /// </summary>
        private List<string> FromLines(string[] lines, List<string> patterns)
        {
            // The display form of each stored pattern, in the same order as patterns, so a
            // matching line maps back by its index. When two patterns display the same, the first
            // one wins. A line must equal its display exactly, so added spaces count as an edit.
            string[] shown = this.ToLines(patterns);
            List<string> result = new List<string>();
            foreach (string line in lines)
            {
                if (line.Trim().Length == 0)
                    continue;
                int index = Array.IndexOf(shown, line);
                result.Add(index >= 0 ? patterns[index] : converter.Wildcard2Regexp(line.Trim()));
            }
            // Reordering alone is not a change. Editing [A, B] to [B, A] keeps the same count and
            // members, while [A, B] to [A] or to [A, C] sets the flag.
            if (result.Count != patterns.Count || !result.TrueForAll(p => patterns.Contains(p)))
                filtersChanged = true;
            return result;
        }

        /// <summary>
        /// Both lists are rebuilt before the dialog closes, so the flag covers include and exclude
        /// together.
        /// </summary>
        private void okButton_Click(object sender, EventArgs e)
        {
            this.includeFilters = this.FromLines(this.includeTextBox.Lines, this.includeFilters);
            this.excludeFilters = this.FromLines(this.excludeTextBox.Lines, this.excludeFilters);
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        private void InitializeComponent()
        {
            this.includeLabel = new System.Windows.Forms.Label();
            this.includeTextBox = new System.Windows.Forms.TextBox();
            this.excludeLabel = new System.Windows.Forms.Label();
            this.excludeTextBox = new System.Windows.Forms.TextBox();
            this.okButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            this.includeLabel.Location = new System.Drawing.Point(12, 12);
            this.includeLabel.Size = new System.Drawing.Size(376, 20);
            this.includeLabel.Text = "Inkludera (ett mönster per rad, t.ex. *.doc):";
            this.includeTextBox.Location = new System.Drawing.Point(12, 34);
            this.includeTextBox.Multiline = true;
            this.includeTextBox.Name = "includeTextBox";
            this.includeTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.includeTextBox.Size = new System.Drawing.Size(376, 100);
            this.excludeLabel.Location = new System.Drawing.Point(12, 142);
            this.excludeLabel.Size = new System.Drawing.Size(376, 20);
            this.excludeLabel.Text = "Exkludera (ett mönster per rad, t.ex. *.tmp):";
            this.excludeTextBox.Location = new System.Drawing.Point(12, 164);
            this.excludeTextBox.Multiline = true;
            this.excludeTextBox.Name = "excludeTextBox";
            this.excludeTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.excludeTextBox.Size = new System.Drawing.Size(376, 100);
            this.okButton.Location = new System.Drawing.Point(232, 274);
            this.okButton.Name = "okButton";
            this.okButton.Text = "Ok";
            this.okButton.Click += new EventHandler(this.okButton_Click);
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(313, 274);
            this.cancelButton.Text = "Avbryt";
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(400, 309);
            this.Controls.Add(this.includeLabel);
            this.Controls.Add(this.includeTextBox);
            this.Controls.Add(this.excludeLabel);
            this.Controls.Add(this.excludeTextBox);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.cancelButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Filter";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
