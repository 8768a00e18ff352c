/*
 * Builds the backup program's context menus and its "add folder" menu items, and turns their
 * clicks into changes to the folder settings held by CoreSettings.Instance. The constructor
 * creates three context menus wired to the filter and exclusion handlers, and the getters hand out
 * those same instances. The UI must show them on a TreeView or ListView whose Tag values carry the
 * descriptor objects the handlers cast to. Adding a folder runs through ShowAddDialog, which
 * normalises the chosen path and classifies it by drive type. It then follows reparse points,
 * warns about virtual subdirectories, refuses folders already covered and stores the rest.
 * Exclusions are stored as regular expressions appended to a folder's exclude list, and MainUI
 * must be set before any handler shows a dialog.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Welmelio.Common.Presentation;
using System.Windows.Forms;
using AlveRa.Common;
using System.Text.RegularExpressions;
using Welmelio.Common.IO;
using Welmelio.Common.Security;
using AlveRa.Presentation.Dialogs;
using AlveRa.Settings;
using Welmelio.Native.Security;
using System.IO;
using Welmelio.Common.LogSystem;

namespace AlveRa.Presentation
{
    public class MenuHandler
    {
        /// <summary>
        /// Assigned through MainUI and used for every dialog and message box; the add handlers do
        /// nothing while it is null, but the filter and exclude handlers call it without a check.
        /// </summary>
        private Welmelio.Common.Presentation.IMainUI mainUI;
        /// <summary>
        /// Each menu is created once in the constructor, and its getter returns that same instance
        /// on every call.
        /// </summary>
        private ContextMenuStrip localRootFolderMenu;
        private ContextMenuStrip localSubFolderMenu;
        private ContextMenuStrip localFileListMenu;

        public MenuHandler()
        {
            localRootFolderMenu = new ContextMenuStrip();
            localSubFolderMenu = new ContextMenuStrip();
            localFileListMenu = new ContextMenuStrip();

            // The root folder menu offers only filter editing; the subfolder menu adds directory
            // exclusion.
            ToolStripMenuItem miEditFilter = new ToolStripMenuItem("Redigera filter...");
            miEditFilter.Click += new EventHandler(this.OnEditFilterMenuClicked);
            localRootFolderMenu.Items.Add(miEditFilter);

            // A separate item is built for the second menu because a WinForms ToolStripItem
            // belongs to one ToolStrip at a time, so adding the first item again would move it out
            // of the root menu.
            miEditFilter = new ToolStripMenuItem("Redigera filter...");
            miEditFilter.Click += new EventHandler(OnEditFilterMenuClicked);
            localSubFolderMenu.Items.Add(miEditFilter);

            ToolStripMenuItem miExclude = new ToolStripMenuItem("Exkludera katalog");
            miExclude.Click += new EventHandler(OnExcludeMenuClicked);
            localSubFolderMenu.Items.Add(miExclude);

            // Both file list items act on the first selected row of the ListView that opened the
            // menu.
            ToolStripMenuItem miExcludeFile = new ToolStripMenuItem("Exkludera denna fil");
            miExcludeFile.Click += new EventHandler(OnExcludeFileMenuClicked);
            localFileListMenu.Items.Add(miExcludeFile);

            ToolStripMenuItem miExcludeFiletype = new ToolStripMenuItem("Exkludera filer av denna typ");
            miExcludeFiletype.Click += new EventHandler(OnExcludeFiletypeMenuClicked);
            localFileListMenu.Items.Add(miExcludeFiletype);
        }

        #region Public Properties

        public IMainUI MainUI
        {
            get { return this.mainUI; }
            set { this.mainUI = value; }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Builds new items on every call, so each caller gets its own instances. ImageScaling.None
        /// keeps each bitmap, converted from an icon resource, at its own size.
        /// </summary>
        public List<ToolStripMenuItem> GetAddMenuItems()
        {
            List<ToolStripMenuItem> menuStrips = new List<ToolStripMenuItem>();

            ToolStripMenuItem localFolderItem = new ToolStripMenuItem();
            localFolderItem.Text = "Lokal katalog";
            localFolderItem.Image = Properties.Resources.fixed_icon.ToBitmap();
            localFolderItem.ImageScaling = ToolStripItemImageScaling.None;
            // Each add item passes its own DriveType to the dialog, but the stored folder type is
            // decided later from the real drive.
            localFolderItem.Click += new EventHandler(this.addLocalFolder_Click);
            menuStrips.Add(localFolderItem);

            ToolStripMenuItem removableMediaItem = new ToolStripMenuItem();
            removableMediaItem.Text = "Löstagbar media";
            removableMediaItem.Image = Properties.Resources.removable_icon.ToBitmap();
            removableMediaItem.ImageScaling = ToolStripItemImageScaling.None;
            removableMediaItem.Click += new EventHandler(this.addRemovableFolder_Click);
            menuStrips.Add(removableMediaItem);

            ToolStripMenuItem networkFolderItem = new ToolStripMenuItem();
            networkFolderItem.Text = "Nätverkskatalog";
            networkFolderItem.Image = Properties.Resources.network_icon.ToBitmap();
            networkFolderItem.ImageScaling = ToolStripItemImageScaling.None;
            networkFolderItem.Click += new EventHandler(this.addNetworkFolder_Click);
            menuStrips.Add(networkFolderItem);

            return menuStrips;
        }

        /// <summary>
        /// Returns a new empty list on every call.
        /// </summary>
        public List<ToolStripMenuItem> GetToolsMenus()
        {
            List<ToolStripMenuItem> menuStrips = new List<ToolStripMenuItem>();
            return menuStrips;
        }
        #endregion

        #region Add folder methods

        public ContextMenuStrip GetLocalRootFolderMenu()
        {
            return this.localRootFolderMenu;
        }

        public ContextMenuStrip GetLocalSubFolderMenu()
        {
            return this.localSubFolderMenu;
        }

        internal ContextMenuStrip GetLocalFileListMenu()
        {
            return this.localFileListMenu;
        }

        /// <summary>
        /// Lets the user pick folders of the given drive kind. Each path is validated, classified,
        /// checked against existing folders and then added through CoreSettings.Instance.AddFolder.
        /// Any failure shows a message and returns, leaving paths already added in place and
        /// skipping the rest.
        /// </summary>
        private void ShowAddDialog(DriveType driveType)
        {
            AddFolderDialog dialog = new AddFolderDialog(driveType);
            dialog.Description = "Välj katalog som skall läggas till för backup";

            // Only OK continues; any other result adds nothing.
            DialogResult res = this.mainUI.ShowForm(dialog);
            if (res == DialogResult.OK)
            {
                // These are declared once for all selected paths; a path's options are set by
                // assignment during classification.
                FolderOptions options = FolderOptions.None;
                string username = string.Empty;
                string password = string.Empty;
                foreach (GenericPath path in dialog.SelectedPaths)
                {
                    string folderName = path.path;
                    // Credentials are copied from the path only when it requires a login.
                    if (path.requiresLogin)
                    {
                        username = path.username;
                        password = path.password;
                    }

                    List<FolderSettings> currentFolders;
                    // The backup privilege is held across all file-system checks for this path,
                    // while the restore privilege is nested only around the calls that resolve
                    // paths and enumerate directories.
                    using (new NtPrivileges(NtPrivilege.SE_BACKUP_NAME))
                    {
                        // UNC paths (starting with two backslashes) are not run through
                        // GetTruePath; only existing drive-letter paths are normalised, and a
                        // missing one is refused below.
                        if (!folderName.StartsWith(@"\\") && FileSystemHelper.Exists(folderName))
                        {
                            using (new NtPrivileges(NtPrivilege.SE_RESTORE_NAME))
                            {
                                folderName = FileSystemHelper.GetTruePath(folderName);
                            }
                        }

                        FileSystemEntry entity;
                        // The existence check sits in a try so that an exception from the helper
                        // is shown as an error message instead of escaping the click handler.
                        try
                        {
                            if (!FileSystemHelper.Exists(folderName))
                            {
                                mainUI.ShowMessageBox("Vald katalog existerar inte",
                                                      "Felaktig sökväg",
                                                      MessageBoxButtons.OK,
                                                      MessageBoxIcon.Error);
                                return;
                            }
                        }
                        catch (Exception ex)
                        {
                            mainUI.ShowMessageBox("Ett oväntat fel påträffades" +
                                                  Environment.NewLine +
                                                  ex.Message,
                                                  "Oväntat fel",
                                                  MessageBoxButtons.OK,
                                                  MessageBoxIcon.Error);
                            return;
                        }

                        // The entry is read after the existence check, outside the try, so an
                        // exception here is not turned into a message.
                        entity = FileSystemHelper.GetEntry(folderName);

                        // Classification, reparse point resolution and the subdirectory scan run
                        // only for directories.
                        if ((entity.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
                        {
                            if (folderName.StartsWith(@"\\"))
                            {
                                // For paths beginning with two backslashes, Utilities.isRedirected
                                // chooses between a redirected folder and a plain network folder.
                                if (Utilities.isRedirected(folderName))
                                    options = FolderOptions.RedirectedFolder;
                                else
                                    options = FolderOptions.NetworkFolder;
                            }
                            else
                            {
                                // The drive is named by the helper, or by Path.GetPathRoot when
                                // the helper returns null. For example, C:\data yields the root
                                // C:\, whose DriveInfo then reports its type.
                                DriveInfo di = new DriveInfo(FileSystemHelper.GetDriveName(folderName) ?? Path.GetPathRoot(folderName));
                                // The real drive type decides the option, not the DriveType the
                                // dialog was opened with. Only removable, network and fixed drives
                                // are accepted, and any other type, such as a CD drive, is
                                // refused.
                                if (di.DriveType == DriveType.Removable)
                                    options = FolderOptions.RemovableMedia;
                                else if (di.DriveType == DriveType.Network)
                                    options = FolderOptions.NetworkFolder;
                                else if (di.DriveType == DriveType.Fixed)
                                    options = FolderOptions.LocalFolder;
                                else
                                {
                                    mainUI.ShowMessageBox("Endast kataloger på fasta, löstagbara eller nätverksenheter går att lägga till",
                                                          "Felaktiv sökväg",
                                                          MessageBoxButtons.OK,
                                                          MessageBoxIcon.Error);
                                    return;
                                }
                            }

                            // Reparse points are followed hop by hop until a non-reparse entry is
                            // reached, so folderName ends as the final target. Every hop must
                            // exist and be a directory, or the add is refused.
                            while ((entity.Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint)
                            {
                                entity = FileSystemHelper.GetEntry(entity.Target);
                                folderName = entity.FullName;
                                if (!FileSystemHelper.Exists(folderName))
                                {
                                    mainUI.ShowMessageBox(string.Format("Katalogen \"{0}\" existerar inte", folderName),
                                                          "Felaktig katalog",
                                                          MessageBoxButtons.OK,
                                                          MessageBoxIcon.Error);
                                    return;
                                }
                                if ((entity.Attributes & FileAttributes.Directory) != FileAttributes.Directory)
                                {
                                    mainUI.ShowMessageBox(string.Format("Katalogen \"{0}\" är inte en katalog", folderName),
                                                          "Felaktig katalog",
                                                          MessageBoxButtons.OK,
                                                          MessageBoxIcon.Error);
                                    return;
                                }
                            }

                            // Including subdirectories adds the flag and scans the tree for
                            // virtual directories.
                            if (dialog.IncludeSubDirectories)
                            {
                                options |= FolderOptions.IncludeSubDirs;

                                StringBuilder virtualDirectories = new StringBuilder();
                                using (new NtPrivileges(NtPrivilege.SE_RESTORE_NAME))
                                {
                                    try
                                    {
                                        foreach (FileSystemEntry dir in FileSystemHelper.GetVirtualDirectories(folderName, true))
                                        {
                                            // A virtual directory whose target lies inside the
                                            // chosen folder is already covered, so only those
                                            // pointing elsewhere are listed and logged.
                                            if (!dir.Target.StartsWith(folderName))
                                            {
                                                virtualDirectories.AppendLine(dir.FullName + "  ->  [" + dir.Target + "]");
                                                Log.Instance.WriteLine(LogLevel.Debug, "Virtuell katalog under " + folderName + ": " + dir.FullName + "  ->  [" + dir.Target + "]");
                                            }
                                        }
                                    }
                                    catch (UnauthorizedAccessException)
                                    {
                                        // Access denied during the scan aborts the add, and the
                                        // dialog shows it as information rather than as an error.
                                        mainUI.ShowMessageBox(string.Format("Åtkomst till katalogen \"{0}\" nekad", folderName),
                                                          "Åtkomst nekad",
                                                          MessageBoxButtons.OK,
                                                          MessageBoxIcon.Information);
                                        return;
                                    }
                                }

                                // The warning does not stop the add; the folder is still stored
                                // below.
                                if (virtualDirectories.Length > 0)
                                {
                                    mainUI.ShowMessageBox("Underkataloger innehåller följande virtuella kataloger, dessa kommer" + Environment.NewLine +
                                        "inte att tas med i backup utan måste eventuellt läggas till separat" + Environment.NewLine + virtualDirectories.ToString(),
                                        "Varning",
                                        MessageBoxButtons.OK,
                                        MessageBoxIcon.Warning);
                                }
                            }
                        }
                    }

                    currentFolders = CoreSettings.Instance.GetFolders(null);
                    foreach (FolderSettings fs in currentFolders)
                    {
                        // StartsWith is a plain string prefix test, so the component comparison
                        // below is needed. With C:\data stored and C:\data2 chosen, the parts [C:,
                        // data] and [C:, data2] differ at index 1, counter stays at 1, and the new
                        // folder is added. Only stored folders that include subdirectories are
                        // checked, and only for the case where the new folder lies beneath one of
                        // them.
                        if (folderName.StartsWith(fs.FolderName) &&
                            (fs.Options & FolderOptions.IncludeSubDirs) == FolderOptions.IncludeSubDirs)
                        {
                            string[] existingParts = fs.FolderName.Split(new char[] { System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
                            string[] newParts = folderName.Split(new char[] { System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);

                            int counter;
                            // newParts has at least as many components as existingParts because
                            // folderName starts with fs.FolderName, so newParts[counter] stays in range.
                            for (counter = 0; counter < existingParts.Length; counter++)
                            {
                                if (existingParts[counter] != newParts[counter])
                                    break;
                            }
                            // counter reaching existingParts.Length means every component of the existing
                            // folder matched, so the new folder sits inside it or is the same
                            // folder.
                            if (counter >= existingParts.Length)
                            {
                                mainUI.ShowMessageBox("Vald katalog inkluderas via tidigare vald katalog och kommer därför inte att läggas till",
                                                      "Katalog redan vald",
                                                      MessageBoxButtons.OK,
                                                      MessageBoxIcon.Information);
                                return;
                            }
                        }
                    }
                    // The folder is stored with no include or exclude filters; they are edited
                    // later through the filter menu.
                    CoreSettings.Instance.AddFolder(folderName, options, username, password, null, null);
                }
            }
        }

        /// <summary>
        /// These three handlers ignore clicks until MainUI has been assigned.
        /// </summary>
        private void addLocalFolder_Click(object sender, EventArgs e)
        {
            if (this.mainUI != null)
                this.ShowAddDialog(DriveType.Fixed);
        }

        private void addRemovableFolder_Click(object sender, EventArgs e)
        {
            if (this.mainUI != null)
                this.ShowAddDialog(DriveType.Removable);
        }

        private void addNetworkFolder_Click(object sender, EventArgs e)
        {
            if (this.mainUI != null)
                this.ShowAddDialog(DriveType.Network);
        }

        #endregion

        #region Add filter methods

        /// <summary>
        /// Edits the global include and exclude filters and writes them back through
        /// SetGlobalSettings.
        /// </summary>
        private void OnEditGlobalFilterMenuClicked(object sender, EventArgs e)
        {
            IFilterSettings globalSettings = CoreSettings.Instance.GetGlobalSettings();

            FilterDialog dialog = new FilterDialog("Globala filer", globalSettings);
            DialogResult result = this.mainUI.ShowForm(dialog);
            if (result == DialogResult.OK)
            {
                // Settings are written only when the user pressed OK and the dialog reports a
                // change.
                if (dialog.FiltersChanged)
                {
                    globalSettings.IncludeList = dialog.GetIncludeFilters();
                    globalSettings.ExcludeList = dialog.GetExcludeFilters();
                    CoreSettings.Instance.SetGlobalSettings(globalSettings);
                }
            }
        }

        private void OnEditFilterMenuClicked(object sender, EventArgs e)
        {
            TreeNodeDescriptor descriptor = null;
            // The clicked item's Owner is the context menu, and SourceControl is the TreeView that
            // opened it. The tree's Tag must hold a TreeNode whose Tag is a TreeNodeDescriptor, or
            // the casts throw.
            if (sender is ToolStripMenuItem)
            {
                ToolStripMenuItem item = (ToolStripMenuItem)sender;
                TreeView tree = (TreeView)((ContextMenuStrip)item.Owner).SourceControl;
                descriptor = (TreeNodeDescriptor)((TreeNode)tree.Tag).Tag;
            }

            if (descriptor != null)
            {
                // The descriptor's CustomData must be a CustomDataContainer that carries the
                // folder's stored settings.
                FolderSettings setting = ((CustomDataContainer)descriptor.CustomData).FolderSettings;

                string title = "Filter för: " + setting.FolderName;
                FilterDialog dialog = new FilterDialog(title, setting);
                DialogResult result = this.mainUI.ShowForm(dialog);
                if (result == DialogResult.OK)
                {
                    if (dialog.FiltersChanged)
                    {
                        // The folder is updated by its name, and its options and credentials are
                        // passed back unchanged, so only the two filter lists change.
                        CoreSettings.Instance.UpdateFolder(setting.FolderName,
                                                           setting.Options,
                                                           setting.UserName,
                                                           setting.Password,
                                                           dialog.GetIncludeFilters(),
                                                           dialog.GetExcludeFilters());
                    }
                }
            }
        }

        /// <summary>
        /// Excludes the right-clicked subfolder from its backup folder by appending two patterns to
        /// that folder's exclude list.
        /// </summary>
        private void OnExcludeMenuClicked(object sender, EventArgs e)
        {
            TreeNodeDescriptor descriptor = null;
            if (sender is ToolStripMenuItem)
            {
                ToolStripMenuItem item = (ToolStripMenuItem)sender;
                TreeView tree = (TreeView)((ContextMenuStrip)item.Owner).SourceControl;
                descriptor = (TreeNodeDescriptor)((TreeNode)tree.Tag).Tag;
            }

            if (descriptor != null)
            {
                FolderSettings setting = ((CustomDataContainer)descriptor.CustomData).FolderSettings;
                // FullName is the subfolder's own path, while setting.FolderName is the backup
                // root that gets the new patterns.
                string folderName = ((CustomDataContainer)descriptor.CustomData).FullName;

                DialogResult result = this.mainUI.ShowMessageBox(string.Format("Vill du exkludera katalogen \"{0}\"?", folderName), "Exkludera katalog", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (result == DialogResult.Yes)
                {
                    // The exclude list is created on first use, and patterns are appended without
                    // checking for duplicates, so repeating an exclusion adds the same patterns
                    // again.
                    if (setting.ExcludeList == null)
                        setting.ExcludeList = new List<string>();

                    // The path is escaped so that backslashes, dots and the like match literally.
                    // Two patterns are added: one for the folder itself and one for entries under
                    // it. For C:\a the patterns are C:\\a$ and C:\\a\\.*$.
                    folderName = Regex.Escape(folderName);
                    setting.ExcludeList.Add(folderName + "$");
                    setting.ExcludeList.Add(folderName + Regex.Escape(Path.DirectorySeparatorChar.ToString()) + ".*$");
                    // The settings object is changed in place first, then the whole list is
                    // written back through UpdateFolder.
                    CoreSettings.Instance.UpdateFolder(setting.FolderName, setting.Options, setting.UserName, setting.Password, setting.IncludeList, setting.ExcludeList);
                }
            }
        }

        private void OnExcludeFileMenuClicked(object sender, EventArgs e)
        {
            if (sender is ToolStripMenuItem)
            {
                ToolStripMenuItem item = (ToolStripMenuItem)sender;
                ListView list = (ListView)((ContextMenuStrip)item.Owner).SourceControl;
                // Only the first selected item is used; with no selection nothing is done.
                if (list.SelectedItems.Count == 0)
                    return;
                // The row's Tag must be a ListViewItemDescriptor whose CustomData is a
                // CustomDataContainer.
                ListViewItem viewItem = list.SelectedItems[0];
                ListViewItemDescriptor descriptor = (ListViewItemDescriptor)viewItem.Tag;
                FolderSettings setting = ((CustomDataContainer)descriptor.CustomData).FolderSettings;
                string target = ((CustomDataContainer)descriptor.CustomData).FullName;

                DialogResult result = this.mainUI.ShowMessageBox(string.Format("Vill du exkludera \"{0}\"?", target), "Exkludera filer", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (result == DialogResult.Yes)
                {
                    if (setting.ExcludeList == null)
                        setting.ExcludeList = new List<string>();

                    target = Regex.Escape(target);
                    // The escaped path is anchored at both ends so that only this exact path
                    // matches. For example, C:\a\b.txt becomes ^C:\\a\\b\.txt$.
                    string regEx = "^" + target + "$";
                    setting.ExcludeList.Add(regEx);
                    
                    CoreSettings.Instance.UpdateFolder(setting.FolderName, setting.Options, setting.UserName, setting.Password, setting.IncludeList, setting.ExcludeList);
                }
            }
        }

        private void OnExcludeFiletypeMenuClicked(object sender, EventArgs e)
        {
            if (sender is ToolStripMenuItem)
            {
                ToolStripMenuItem item = (ToolStripMenuItem)sender;
                ListView list = (ListView)((ContextMenuStrip)item.Owner).SourceControl;
                if (list.SelectedItems.Count == 0)
                    return;
                ListViewItem viewItem = list.SelectedItems[0];
                ListViewItemDescriptor descriptor = (ListViewItemDescriptor)viewItem.Tag;
                FolderSettings setting = ((CustomDataContainer)descriptor.CustomData).FolderSettings;
                // The extension is taken from the selected file's full path and is shown in the
                // confirmation text.
                string extension = FileSystemHelper.GetExtension(((CustomDataContainer)descriptor.CustomData).FullName);

                DialogResult result = this.mainUI.ShowMessageBox(string.Format("Vill du exkludera filer av typen \"{0}\"?", extension), "Exkludera filer", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (result == DialogResult.Yes)
                {
                    if (setting.ExcludeList == null)
                        setting.ExcludeList = new List<string>();

                    // The extension is not escaped; only the backslash added before it keeps its
                    // first character literal. If GetExtension returns .txt, the pattern is
                    // ^.*\.txt$, which matches any path ending in .txt.
                    string regEx = "^.*" + @"\" + extension + "$";
                    setting.ExcludeList.Add(regEx);

                    CoreSettings.Instance.UpdateFolder(setting.FolderName, setting.Options, setting.UserName, setting.Password, setting.IncludeList, setting.ExcludeList);
                }
            }
        }

        #endregion
    }
}
