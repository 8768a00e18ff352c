namespace Welmelio.UserInterface.Dialogs
{
	partial class SearchForm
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
			this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
			this.resultView = new System.Windows.Forms.ListView();
			this.columnHeader1 = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
			this.SearchPattern = new System.Windows.Forms.TextBox();
			this.RestoreButton = new System.Windows.Forms.Button();
			this.dateTimePicker = new System.Windows.Forms.DateTimePicker();
			this.progressBar = new System.Windows.Forms.ProgressBar();
			this.progressDescription = new System.Windows.Forms.Label();
			this.pluginChooser = new System.Windows.Forms.ComboBox();
			this.searchTypeBox = new System.Windows.Forms.ComboBox();
			this.tableLayoutPanel1.SuspendLayout();
			this.SuspendLayout();
			// 
			// tableLayoutPanel1
			// 
			this.tableLayoutPanel1.ColumnCount = 4;
			this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 190F));
			this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
			this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
			this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
			this.tableLayoutPanel1.Controls.Add(this.resultView, 0, 2);
			this.tableLayoutPanel1.Controls.Add(this.SearchPattern, 0, 1);
			this.tableLayoutPanel1.Controls.Add(this.RestoreButton, 2, 1);
			this.tableLayoutPanel1.Controls.Add(this.dateTimePicker, 1, 0);
			this.tableLayoutPanel1.Controls.Add(this.progressBar, 2, 3);
			this.tableLayoutPanel1.Controls.Add(this.progressDescription, 0, 3);
			this.tableLayoutPanel1.Controls.Add(this.pluginChooser, 2, 0);
			this.tableLayoutPanel1.Controls.Add(this.searchTypeBox, 0, 0);
			this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tableLayoutPanel1.Location = new System.Drawing.Point(0, 0);
			this.tableLayoutPanel1.Name = "tableLayoutPanel1";
			this.tableLayoutPanel1.RowCount = 4;
			this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
			this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
			this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
			this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
			this.tableLayoutPanel1.Size = new System.Drawing.Size(492, 383);
			this.tableLayoutPanel1.TabIndex = 0;
			// 
			// resultView
			// 
			this.resultView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1});
			this.tableLayoutPanel1.SetColumnSpan(this.resultView, 4);
			this.resultView.Dock = System.Windows.Forms.DockStyle.Fill;
			this.resultView.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
			this.resultView.Location = new System.Drawing.Point(3, 59);
			this.resultView.Name = "resultView";
			this.resultView.Size = new System.Drawing.Size(486, 301);
			this.resultView.TabIndex = 5;
			this.resultView.UseCompatibleStateImageBehavior = false;
			this.resultView.View = System.Windows.Forms.View.Details;
			this.resultView.SelectedIndexChanged += new System.EventHandler(this.resultView_SelectedIndexChanged);
			// 
			// columnHeader1
			// 
			this.columnHeader1.Text = "";
			this.columnHeader1.Width = 25;
			// 
			// SearchPattern
			// 
			this.tableLayoutPanel1.SetColumnSpan(this.SearchPattern, 2);
			this.SearchPattern.Dock = System.Windows.Forms.DockStyle.Fill;
			this.SearchPattern.Location = new System.Drawing.Point(3, 30);
			this.SearchPattern.Name = "SearchPattern";
			this.SearchPattern.Size = new System.Drawing.Size(369, 20);
			this.SearchPattern.TabIndex = 4;
			this.SearchPattern.TextChanged += new System.EventHandler(this.SearchPattern_TextChanged);
			// 
			// RestoreButton
			// 
			this.RestoreButton.AutoSize = true;
			this.RestoreButton.Enabled = false;
			this.RestoreButton.Location = new System.Drawing.Point(378, 30);
			this.RestoreButton.Name = "RestoreButton";
			this.RestoreButton.Size = new System.Drawing.Size(75, 23);
			this.RestoreButton.TabIndex = 1;
			this.RestoreButton.Text = "Återskapa";
			this.RestoreButton.UseVisualStyleBackColor = true;
			this.RestoreButton.Click += new System.EventHandler(this.RestoreButton_Click);
			// 
			// dateTimePicker
			// 
			this.dateTimePicker.CustomFormat = "yyyy-MM-dd HH:mm";
			this.dateTimePicker.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
			this.dateTimePicker.Location = new System.Drawing.Point(193, 3);
			this.dateTimePicker.Name = "dateTimePicker";
			this.dateTimePicker.Size = new System.Drawing.Size(179, 20);
			this.dateTimePicker.TabIndex = 7;
			this.dateTimePicker.ValueChanged += new System.EventHandler(this.dateTimePicker_ValueChanged);
			// 
			// progressBar
			// 
			this.tableLayoutPanel1.SetColumnSpan(this.progressBar, 2);
			this.progressBar.Dock = System.Windows.Forms.DockStyle.Fill;
			this.progressBar.Location = new System.Drawing.Point(378, 366);
			this.progressBar.Name = "progressBar";
			this.progressBar.Size = new System.Drawing.Size(111, 14);
			this.progressBar.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
			this.progressBar.TabIndex = 2;
			// 
			// progressDescription
			// 
			this.progressDescription.AutoSize = true;
			this.tableLayoutPanel1.SetColumnSpan(this.progressDescription, 2);
			this.progressDescription.Dock = System.Windows.Forms.DockStyle.Fill;
			this.progressDescription.Location = new System.Drawing.Point(3, 363);
			this.progressDescription.Name = "progressDescription";
			this.progressDescription.Size = new System.Drawing.Size(369, 20);
			this.progressDescription.TabIndex = 8;
			// 
			// pluginChooser
			// 
			this.pluginChooser.Dock = System.Windows.Forms.DockStyle.Fill;
			this.pluginChooser.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.pluginChooser.FormattingEnabled = true;
			this.pluginChooser.Location = new System.Drawing.Point(378, 3);
			this.pluginChooser.Name = "pluginChooser";
			this.pluginChooser.Size = new System.Drawing.Size(75, 21);
			this.pluginChooser.TabIndex = 6;
			this.pluginChooser.Visible = false;
			this.pluginChooser.SelectedIndexChanged += new System.EventHandler(this.pluginChooser_SelectedIndexChanged);
			// 
			// searchTypeBox
			// 
			this.searchTypeBox.Dock = System.Windows.Forms.DockStyle.Fill;
			this.searchTypeBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.searchTypeBox.FormattingEnabled = true;
			this.searchTypeBox.Location = new System.Drawing.Point(3, 3);
			this.searchTypeBox.Name = "searchTypeBox";
			this.searchTypeBox.Size = new System.Drawing.Size(184, 21);
			this.searchTypeBox.TabIndex = 9;
			this.searchTypeBox.SelectedIndexChanged += new System.EventHandler(this.searchTypeBox_SelectedIndexChanged);
			// 
			// SearchForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(492, 383);
			this.Controls.Add(this.tableLayoutPanel1);
			this.Name = "SearchForm";
			this.Text = "Sökning";
			this.tableLayoutPanel1.ResumeLayout(false);
			this.tableLayoutPanel1.PerformLayout();
			this.ResumeLayout(false);

		}

		#endregion

		private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
		private System.Windows.Forms.ProgressBar progressBar;
		private System.Windows.Forms.Button RestoreButton;
		private System.Windows.Forms.TextBox SearchPattern;
		private System.Windows.Forms.ListView resultView;
		private System.Windows.Forms.ColumnHeader columnHeader1;
		private System.Windows.Forms.ComboBox pluginChooser;
		private System.Windows.Forms.DateTimePicker dateTimePicker;
		private System.Windows.Forms.Label progressDescription;
		private System.Windows.Forms.ComboBox searchTypeBox;
	}
}
