namespace Welmelio.UserInterface
{
	partial class MainUI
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
			this.components = new System.ComponentModel.Container();
			this.toolStrip = new System.Windows.Forms.ToolStrip();
			this.localViewButton = new System.Windows.Forms.ToolStripButton();
			this.serverViewButton = new System.Windows.Forms.ToolStripButton();
			this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
			this.addFolderButton = new System.Windows.Forms.ToolStripDropDownButton();
			this.removeFolderButton = new System.Windows.Forms.ToolStripButton();
			this.fetchFolderButton = new System.Windows.Forms.ToolStripButton();
			this.fetchFileButton = new System.Windows.Forms.ToolStripButton();
			this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
			this.refreshButton = new System.Windows.Forms.ToolStripButton();
			this.saveSettingsButton = new System.Windows.Forms.ToolStripButton();
			this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
			this.searchButton = new System.Windows.Forms.ToolStripButton();
			this.synchLogButton = new System.Windows.Forms.ToolStripButton();
			this.toolsButton = new System.Windows.Forms.ToolStripDropDownButton();
			this.settingsMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.aboutButton = new System.Windows.Forms.ToolStripButton();
			this.timePanel = new System.Windows.Forms.Panel();
			this.showTimeButton = new System.Windows.Forms.Button();
			this.timePicker = new System.Windows.Forms.DateTimePicker();
			this.timeLabel = new System.Windows.Forms.Label();
			this.splitContainer = new System.Windows.Forms.SplitContainer();
			this.folderTree = new System.Windows.Forms.TreeView();
			this.treeImages = new System.Windows.Forms.ImageList(this.components);
			this.fileList = new System.Windows.Forms.ListView();
			this.nameColumn = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
			this.sizeColumn = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
			this.dateColumn = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
			this.smallFileImages = new System.Windows.Forms.ImageList(this.components);
			this.largeFileImages = new System.Windows.Forms.ImageList(this.components);
			this.statusStrip = new System.Windows.Forms.StatusStrip();
			this.monitorStatusLabel = new System.Windows.Forms.ToolStripStatusLabel();
			this.sizeLabel = new System.Windows.Forms.ToolStripStatusLabel();
			this.busyLabel = new System.Windows.Forms.ToolStripStatusLabel();
			this.monitorTimer = new System.Windows.Forms.Timer(this.components);
			this.toolStrip.SuspendLayout();
			this.timePanel.SuspendLayout();
			this.splitContainer.Panel1.SuspendLayout();
			this.splitContainer.Panel2.SuspendLayout();
			this.splitContainer.SuspendLayout();
			this.statusStrip.SuspendLayout();
			this.SuspendLayout();
			// 
			// toolStrip
			// 
			this.toolStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.localViewButton,
            this.serverViewButton,
            this.toolStripSeparator1,
            this.addFolderButton,
            this.removeFolderButton,
            this.fetchFolderButton,
            this.fetchFileButton,
            this.toolStripSeparator2,
            this.refreshButton,
            this.saveSettingsButton,
            this.toolStripSeparator3,
            this.searchButton,
            this.synchLogButton,
            this.toolsButton,
            this.aboutButton});
			this.toolStrip.Location = new System.Drawing.Point(0, 0);
			this.toolStrip.Name = "toolStrip";
			this.toolStrip.Size = new System.Drawing.Size(784, 25);
			this.toolStrip.TabIndex = 0;
			// 
			// localViewButton
			// 
			this.localViewButton.Checked = true;
			this.localViewButton.Image = global::Welmelio.Properties.Resources.local_view;
			this.localViewButton.Name = "localViewButton";
			this.localViewButton.Text = "Lokalt";
			this.localViewButton.ToolTipText = "Visa kataloger på den här datorn";
			this.localViewButton.Click += new System.EventHandler(this.localViewButton_Click);
			// 
			// serverViewButton
			// 
			this.serverViewButton.Image = global::Welmelio.Properties.Resources.server_view;
			this.serverViewButton.Name = "serverViewButton";
			this.serverViewButton.Text = "Server";
			this.serverViewButton.ToolTipText = "Visa säkerhetskopian på servern";
			this.serverViewButton.Click += new System.EventHandler(this.serverViewButton_Click);
			// 
			// addFolderButton
			// 
			this.addFolderButton.Image = global::Welmelio.Properties.Resources.add_folder;
			this.addFolderButton.Name = "addFolderButton";
			this.addFolderButton.Text = "Lägg till";
			// 
			// removeFolderButton
			// 
			this.removeFolderButton.Enabled = false;
			this.removeFolderButton.Image = global::Welmelio.Properties.Resources.remove_folder;
			this.removeFolderButton.Name = "removeFolderButton";
			this.removeFolderButton.Text = "Ta bort";
			this.removeFolderButton.Click += new System.EventHandler(this.removeFolderButton_Click);
			// 
			// fetchFolderButton
			// 
			this.fetchFolderButton.Enabled = false;
			this.fetchFolderButton.Image = global::Welmelio.Properties.Resources.fetch_folder;
			this.fetchFolderButton.Name = "fetchFolderButton";
			this.fetchFolderButton.Text = "Hämta katalog";
			this.fetchFolderButton.Click += new System.EventHandler(this.fetchFolderButton_Click);
			// 
			// fetchFileButton
			// 
			this.fetchFileButton.Enabled = false;
			this.fetchFileButton.Image = global::Welmelio.Properties.Resources.fetch_file;
			this.fetchFileButton.Name = "fetchFileButton";
			this.fetchFileButton.Text = "Hämta filer";
			this.fetchFileButton.Click += new System.EventHandler(this.fetchFileButton_Click);
			// 
			// refreshButton
			// 
			this.refreshButton.Image = global::Welmelio.Properties.Resources.refresh;
			this.refreshButton.Name = "refreshButton";
			this.refreshButton.Text = "Uppdatera";
			this.refreshButton.Click += new System.EventHandler(this.refreshButton_Click);
			// 
			// saveSettingsButton
			// 
			this.saveSettingsButton.Image = global::Welmelio.Properties.Resources.save_settings;
			this.saveSettingsButton.Name = "saveSettingsButton";
			this.saveSettingsButton.Text = "Spara";
			this.saveSettingsButton.ToolTipText = "Spara inställningar";
			this.saveSettingsButton.Click += new System.EventHandler(this.saveSettingsButton_Click);
			// 
			// searchButton
			// 
			this.searchButton.Name = "searchButton";
			this.searchButton.Text = "Sök";
			this.searchButton.Click += new System.EventHandler(this.searchButton_Click);
			// 
			// synchLogButton
			// 
			this.synchLogButton.Image = global::Welmelio.Properties.Resources.synclist;
			this.synchLogButton.Name = "synchLogButton";
			this.synchLogButton.Text = "Rapporter";
			this.synchLogButton.ToolTipText = "Visa backuprapporter";
			this.synchLogButton.Click += new System.EventHandler(this.synchLogButton_Click);
			// 
			// toolsButton
			// 
			this.toolsButton.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.settingsMenuItem});
			this.toolsButton.Name = "toolsButton";
			this.toolsButton.Text = "Verktyg";
			// 
			// settingsMenuItem
			// 
			this.settingsMenuItem.Name = "settingsMenuItem";
			this.settingsMenuItem.Text = "Inställningar...";
			this.settingsMenuItem.Click += new System.EventHandler(this.settingsMenuItem_Click);
			// 
			// aboutButton
			// 
			this.aboutButton.Image = global::Welmelio.Properties.Resources.about;
			this.aboutButton.Name = "aboutButton";
			this.aboutButton.Text = "Om";
			this.aboutButton.Click += new System.EventHandler(this.aboutButton_Click);
			// 
			// timePanel
			// 
			this.timePanel.Controls.Add(this.showTimeButton);
			this.timePanel.Controls.Add(this.timePicker);
			this.timePanel.Controls.Add(this.timeLabel);
			this.timePanel.Dock = System.Windows.Forms.DockStyle.Top;
			this.timePanel.Location = new System.Drawing.Point(0, 25);
			this.timePanel.Name = "timePanel";
			this.timePanel.Size = new System.Drawing.Size(784, 32);
			this.timePanel.TabIndex = 1;
			this.timePanel.Visible = false;
			// 
			// timeLabel
			// 
			this.timeLabel.AutoSize = true;
			this.timeLabel.Location = new System.Drawing.Point(8, 9);
			this.timeLabel.Name = "timeLabel";
			this.timeLabel.Text = "Visa säkerhetskopian från:";
			// 
			// timePicker
			// 
			this.timePicker.CustomFormat = "yyyy-MM-dd HH:mm";
			this.timePicker.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
			this.timePicker.Location = new System.Drawing.Point(170, 5);
			this.timePicker.Name = "timePicker";
			this.timePicker.Size = new System.Drawing.Size(150, 20);
			this.timePicker.TabIndex = 0;
			// 
			// showTimeButton
			// 
			this.showTimeButton.Location = new System.Drawing.Point(330, 4);
			this.showTimeButton.Name = "showTimeButton";
			this.showTimeButton.Size = new System.Drawing.Size(75, 23);
			this.showTimeButton.TabIndex = 1;
			this.showTimeButton.Text = "Visa";
			this.showTimeButton.UseVisualStyleBackColor = true;
			this.showTimeButton.Click += new System.EventHandler(this.refreshButton_Click);
			// 
			// splitContainer
			// 
			this.splitContainer.Dock = System.Windows.Forms.DockStyle.Fill;
			this.splitContainer.Location = new System.Drawing.Point(0, 57);
			this.splitContainer.Name = "splitContainer";
			this.splitContainer.Panel1.Controls.Add(this.folderTree);
			this.splitContainer.Panel2.Controls.Add(this.fileList);
			this.splitContainer.Size = new System.Drawing.Size(784, 482);
			this.splitContainer.SplitterDistance = 280;
			this.splitContainer.TabIndex = 2;
			// 
			// folderTree
			// 
			this.folderTree.Dock = System.Windows.Forms.DockStyle.Fill;
			this.folderTree.HideSelection = false;
			this.folderTree.ImageList = this.treeImages;
			this.folderTree.Name = "folderTree";
			this.folderTree.TabIndex = 0;
			this.folderTree.BeforeExpand += new System.Windows.Forms.TreeViewCancelEventHandler(this.folderTree_BeforeExpand);
			this.folderTree.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.folderTree_AfterSelect);
			this.folderTree.MouseDown += new System.Windows.Forms.MouseEventHandler(this.folderTree_MouseDown);
			// 
			// treeImages
			// 
			this.treeImages.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
			this.treeImages.ImageSize = new System.Drawing.Size(16, 16);
			this.treeImages.TransparentColor = System.Drawing.Color.Transparent;
			// 
			// fileList
			// 
			this.fileList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.nameColumn,
            this.sizeColumn,
            this.dateColumn});
			this.fileList.Dock = System.Windows.Forms.DockStyle.Fill;
			this.fileList.FullRowSelect = true;
			this.fileList.HideSelection = false;
			this.fileList.LargeImageList = this.largeFileImages;
			this.fileList.Name = "fileList";
			this.fileList.SmallImageList = this.smallFileImages;
			this.fileList.TabIndex = 0;
			this.fileList.UseCompatibleStateImageBehavior = false;
			this.fileList.View = System.Windows.Forms.View.Details;
			this.fileList.SelectedIndexChanged += new System.EventHandler(this.fileList_SelectedIndexChanged);
			this.fileList.DoubleClick += new System.EventHandler(this.fileList_DoubleClick);
			this.fileList.MouseDown += new System.Windows.Forms.MouseEventHandler(this.fileList_MouseDown);
			// 
			// nameColumn
			// 
			this.nameColumn.Text = "Namn";
			this.nameColumn.Width = 250;
			// 
			// sizeColumn
			// 
			this.sizeColumn.Text = "Storlek";
			this.sizeColumn.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
			this.sizeColumn.Width = 90;
			// 
			// dateColumn
			// 
			this.dateColumn.Text = "Ändrad";
			this.dateColumn.Width = 130;
			// 
			// smallFileImages
			// 
			this.smallFileImages.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
			this.smallFileImages.ImageSize = new System.Drawing.Size(16, 16);
			this.smallFileImages.TransparentColor = System.Drawing.Color.Transparent;
			// 
			// largeFileImages
			// 
			this.largeFileImages.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
			this.largeFileImages.ImageSize = new System.Drawing.Size(32, 32);
			this.largeFileImages.TransparentColor = System.Drawing.Color.Transparent;
			// 
			// statusStrip
			// 
			this.statusStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.monitorStatusLabel,
            this.sizeLabel,
            this.busyLabel});
			this.statusStrip.Location = new System.Drawing.Point(0, 539);
			this.statusStrip.Name = "statusStrip";
			this.statusStrip.Size = new System.Drawing.Size(784, 22);
			this.statusStrip.TabIndex = 3;
			// 
			// monitorStatusLabel
			// 
			this.monitorStatusLabel.Image = global::Welmelio.Properties.Resources.status_stopped;
			this.monitorStatusLabel.Name = "monitorStatusLabel";
			this.monitorStatusLabel.Spring = true;
			this.monitorStatusLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// sizeLabel
			// 
			this.sizeLabel.Name = "sizeLabel";
			// 
			// busyLabel
			// 
			this.busyLabel.Name = "busyLabel";
			// 
			// monitorTimer
			// 
			this.monitorTimer.Interval = 5000;
			this.monitorTimer.Tick += new System.EventHandler(this.monitorTimer_Tick);
			// 
			// MainUI
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(880, 560);
			this.Controls.Add(this.splitContainer);
			this.Controls.Add(this.timePanel);
			this.Controls.Add(this.statusStrip);
			this.Controls.Add(this.toolStrip);
			this.Icon = global::Welmelio.Properties.Resources.welmelio_icon_multi;
			this.Name = "MainUI";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Welmelio";
			this.toolStrip.ResumeLayout(false);
			this.toolStrip.PerformLayout();
			this.timePanel.ResumeLayout(false);
			this.timePanel.PerformLayout();
			this.splitContainer.Panel1.ResumeLayout(false);
			this.splitContainer.Panel2.ResumeLayout(false);
			this.splitContainer.ResumeLayout(false);
			this.statusStrip.ResumeLayout(false);
			this.statusStrip.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#endregion

		private System.Windows.Forms.ToolStrip toolStrip;
		private System.Windows.Forms.ToolStripButton localViewButton;
		private System.Windows.Forms.ToolStripButton serverViewButton;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
		private System.Windows.Forms.ToolStripDropDownButton addFolderButton;
		private System.Windows.Forms.ToolStripButton removeFolderButton;
		private System.Windows.Forms.ToolStripButton fetchFolderButton;
		private System.Windows.Forms.ToolStripButton fetchFileButton;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
		private System.Windows.Forms.ToolStripButton refreshButton;
		private System.Windows.Forms.ToolStripButton saveSettingsButton;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator3;
		private System.Windows.Forms.ToolStripButton searchButton;
		private System.Windows.Forms.ToolStripButton synchLogButton;
		private System.Windows.Forms.ToolStripDropDownButton toolsButton;
		private System.Windows.Forms.ToolStripMenuItem settingsMenuItem;
		private System.Windows.Forms.ToolStripButton aboutButton;
		private System.Windows.Forms.Panel timePanel;
		private System.Windows.Forms.Label timeLabel;
		private System.Windows.Forms.DateTimePicker timePicker;
		private System.Windows.Forms.Button showTimeButton;
		private System.Windows.Forms.SplitContainer splitContainer;
		private System.Windows.Forms.TreeView folderTree;
		private System.Windows.Forms.ImageList treeImages;
		private System.Windows.Forms.ListView fileList;
		private System.Windows.Forms.ColumnHeader nameColumn;
		private System.Windows.Forms.ColumnHeader sizeColumn;
		private System.Windows.Forms.ColumnHeader dateColumn;
		private System.Windows.Forms.ImageList smallFileImages;
		private System.Windows.Forms.ImageList largeFileImages;
		private System.Windows.Forms.StatusStrip statusStrip;
		private System.Windows.Forms.ToolStripStatusLabel monitorStatusLabel;
		private System.Windows.Forms.ToolStripStatusLabel sizeLabel;
		private System.Windows.Forms.ToolStripStatusLabel busyLabel;
		private System.Windows.Forms.Timer monitorTimer;
	}
}
