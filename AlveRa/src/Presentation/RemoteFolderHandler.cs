/*
 * Builds folder-tree nodes from a remote XML file list and restores chosen folders to disk.
 * GetFolders asks Communicator for the file list at a given time. For the local, removable and
 * network root nodes it reads the top level; for any other node it reads the list identified by
 * that node's FileID. GetFolderDescriptor turns each directory element into a TreeNodeDescriptor
 * carrying the full path and list ID that the next expansion needs. Restore shows
 * ChooseFoldersDialog, prepares one destination directory per chosen folder, and passes them to
 * DownloadDialog.
 */
using System;
using System.Collections.Generic;
using Welmelio.Common.Presentation;
using Welmelio.Common.Communication;
using AlveRa.Presentation.Dialogs;
using System.Windows.Forms;
using Welmelio.Common.Security;
using AlveRa.Settings;
using Welmelio.Common.Win32;
using Welmelio.Common.IO;
using System.Drawing;
using AlveRa.Common;
using System.IO;
using System.Xml;

namespace AlveRa.Presentation
{
    public class RemoteFolderHandler : FolderHandler
    {
        private Icon openFolderIcon;
        private Icon closedFolderIcon;

        /// <summary>
        /// Both icons are loaded once here and shared by every descriptor this handler creates.
        /// </summary>
        public RemoteFolderHandler(MenuHandler menuHandler)
            : base(menuHandler)
        {
            openFolderIcon = IconHandler.GetFolderIcon(true, false);
            closedFolderIcon = IconHandler.GetFolderIcon(false, false);
        }

        private TreeNodeDescriptor GetFolderDescriptor(XmlNode directory, TreeNodeDescriptor parent)
        {
            TreeNodeDescriptor descriptor = new TreeNodeDescriptor();

            CustomDataContainer data = new CustomDataContainer();
            descriptor.HandlerGuid = CoreSettings.Instance.GetGuid();
            descriptor.CustomData = data;
            descriptor.OpenIcon = openFolderIcon;
            descriptor.OpenIconKey = "folder_open";
            descriptor.ClosedIcon = closedFolderIcon;
            descriptor.ClosedIconKey = "folder_closed";
            descriptor.DisplayOptions = Welmelio.Common.Presentation.DisplayOptions.Hidden | Welmelio.Common.Presentation.DisplayOptions.ContentMenu | Welmelio.Common.Presentation.DisplayOptions.AllowExpansion;

            // A folder directly under one of the three roots holds its whole path as its name.
            // Deeper folders hold only one segment, which is appended to the parent's FullName.
            // For example, parent "C:" plus "Docs" gives "C:\Docs" on Windows, and the node is
            // named "Docs".
            if (parent != localFoldersRoot && parent != removableFoldersRoot && parent != networkFoldersRoot)
            {
                data.FullName = ((CustomDataContainer)parent.CustomData).FullName + Path.DirectorySeparatorChar + StringCryptoHelper.DecodeString(directory.Attributes["name"].Value);
                descriptor.Name = FileSystemHelper.GetFileName(data.FullName);
            }
            else
            {
                data.FullName = StringCryptoHelper.DecodeString(directory.Attributes["name"].Value);
                descriptor.Name = data.FullName;
            }

            // Appending "Z" makes the attribute parse as UTC. All three timestamps get the same
            // value, because the list holds only one date per directory.
            descriptor.LastWriteTimeUtc = descriptor.LastAccessTimeUtc = descriptor.CreateTimeUtc = DateTime.Parse(directory.Attributes["date"].Value + "Z").ToUniversalTime();
            // This ID is what GetFolders later passes to Communicator.GetFileList to expand this
            // node. A missing or non-numeric attribute throws here.
            descriptor.FileID = ulong.Parse(directory.Attributes["fileListId"].Value);

            return descriptor;
        }

        /// <summary>
        /// The name is appended to the parent path, so it must be exactly one segment. Empty names,
        /// "." and "..", and names containing characters that GetInvalidFileNameChars rejects are
        /// refused.
        /// </summary>
        private static bool IsSingleFolderName(string name)
        {
            return !string.IsNullOrEmpty(name) && name != "." && name != ".."
                && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }

        public override List<TreeNodeDescriptor> GetFolders(TreeNodeDescriptor parent)
        {
            // Uses the current local time as the point in time for the listing.
            return GetFolders(DateTime.Now, parent);
        }

        public override List<TreeNodeDescriptor> GetFolders(DateTime time, TreeNodeDescriptor parent)
        {
            List<TreeNodeDescriptor> nodes = new List<TreeNodeDescriptor>();
            // A null parent means the tree itself is being built, so only the local and network
            // roots are returned.
            if (parent == null)
                return GetRootFolders(RootFilter.LocalFolders | RootFilter.NetworkFolders);

            if (parent == localFoldersRoot || parent == removableFoldersRoot || parent == networkFoldersRoot)
            {
                // If the top-level list holds a directory named after this machine's encoded GUID
                // in "B" format, that directory's list is used instead. Any failure while looking
                // for it leaves the top-level response in place.
                XmlDocument response = Communicator.GetFileList(time, null);

                try
                {
                    XmlElement rootElement = response["filelist"];
                    XmlNode machineFolder;
                    if ((machineFolder = rootElement.SelectSingleNode("child::directory[@name='" + StringCryptoHelper.EncodeString(CoreSettings.Instance.GetGuid().ToString("B")) + "']")) != null)
                    {
                        response = Communicator.GetFileList(time, ulong.Parse(machineFolder.Attributes["fileListId"].Value));
                    }
                }
                catch (Exception) { }

                foreach (XmlNode directory in response["filelist"].SelectNodes("child::directory"))
                {
                    string name = StringCryptoHelper.DecodeString(directory.Attributes["name"].Value);
                    // Entries whose decoded name parses as a GUID are skipped. The Guid
                    // constructor throws for any other name, and that exception lets the loop go
                    // on to the filters.
                    try
                    {
                        Guid test = new Guid(name);
                        continue;
                    }
                    catch (Exception) { }
                    if (parent == localFoldersRoot && name.Length > 1)
                    {
                        // A local root is a drive path, where the second character is the volume
                        // separator, as in "C:", a rooted Unix path, or a path that
                        // Utilities.isRedirected accepts.
                        if (name[1] == Path.VolumeSeparatorChar || name[0] == '/' || Utilities.isRedirected(name))
                        {
                            nodes.Add(GetFolderDescriptor(directory, parent));
                        }
                    }
                    else if (parent == networkFoldersRoot)
                    {
                        // Only UNC-style names such as "\\server" that are longer than the bare
                        // prefix and not accepted by Utilities.isRedirected appear under the
                        // network root.
                        if (!Utilities.isRedirected(name) && name.Length > 2 && name.StartsWith(@"\\"))
                        {
                            nodes.Add(GetFolderDescriptor(directory, parent));
                        }
                    }
                }
            }
            else
            {
                // Non-root nodes are expanded by their own list ID, not by their path.
                XmlDocument response = Communicator.GetFileList(time, parent.FileID);

                foreach (XmlNode directory in response["filelist"].SelectNodes("child::directory"))
                {
                    string name = StringCryptoHelper.DecodeString(directory.Attributes["name"].Value);
                    if (!IsSingleFolderName(name))
                        continue;
                    nodes.Add(GetFolderDescriptor(directory, parent));
                }
            }
            // Sorting relies on TreeNodeDescriptor's own comparison.
            nodes.Sort();
            return nodes;
        }

        public bool Restore(DateTime time, List<TreeNodeDescriptor> folders)
        {
            ChooseFoldersDialog dialog = new ChooseFoldersDialog(time, folders);

            if (mainUI.ShowForm(dialog) == DialogResult.OK)
            {
                List<FileSystemEntry> destinations = new List<FileSystemEntry>();
                bool creationFailed = false;

                // In this mode each chosen folder gets its own folder browser, and the description
                // counts progress, such as "1 av 3". Cancelling any browser ends Restore with
                // false, and nothing is downloaded.
                if (dialog.RecreateFolderMethod == RecreateFolderMethod.ChooseFolder)
                {
                    int i = 1;
                    foreach (TreeNodeDescriptor folder in dialog.ChosenFolders)
                    {
                        string sourcePath = ((CustomDataContainer)folder.CustomData).FullName;
                        FolderBrowserDialog folderDialog = new FolderBrowserDialog();
                        folderDialog.Description = i + " av " + dialog.ChosenFolders.Count + Environment.NewLine + "Välj katalog att återskapa '" + sourcePath + "' i.";
                        folderDialog.ShowNewFolderButton = true;
                        if (mainUI.ShowDialog(folderDialog) == DialogResult.OK)
                        {
                            // The restored folder keeps the last segment of its name and is
                            // created inside the selected folder, so choosing "D:\Restore" for
                            // "C:\Docs" gives "D:\Restore\Docs".
                            string restoreDest = Path.GetFileName(folder.Name);
                            string fullRestoreDest = folderDialog.SelectedPath + @"\" + restoreDest;
                            FileSystemHelper.CreateDirectory(fullRestoreDest);
                            FileSystemEntry dest = FileSystemHelper.GetDirectory(fullRestoreDest);
                            destinations.Add(dest);
                        }
                        else
                        {
                            return false;
                        }
                        i++;
                    }

                }
                else
                {
                    // Otherwise each folder is recreated at its original full path, and it is
                    // created first if it is missing.
                    foreach (TreeNodeDescriptor folder in dialog.ChosenFolders)
                    {
                        string sourcePath = ((CustomDataContainer)folder.CustomData).FullName;
                        if (!FileSystemHelper.Exists(sourcePath))
                        {
                            FileSystemHelper.CreateDirectory(sourcePath);
                        }

                        if (FileSystemHelper.Exists(sourcePath))
                        {
                            string path = sourcePath;
                            FileSystemHelper.CreateDirectory(path);

                            FileSystemEntry dest = FileSystemHelper.GetDirectory(path);
                            destinations.Add(dest);
                        }
                        else
                        {
                            // The loop continues after a failure, but the flag stops the download
                            // below. As a result, destinations always lines up index for index
                            // with ChosenFolders when DownloadDialog receives them.
                            creationFailed = true;
                        }
                    }
                }
                if (!creationFailed)
                {
                    // ExcludeFolders and the same point in time are passed through, so the
                    // download uses the list the user browsed.
                    DownloadDialog downloadDialog = new DownloadDialog(destinations, dialog.ChosenFolders, dialog.ExcludeFolders, time);
                    if (downloadDialog != null && mainUI.ShowForm(downloadDialog) == DialogResult.OK)
                    {
                        return true; //Everything OK
                    }
                }
                else
                {
                    MessageBox.Show("Ett fel uppstod pga. att en katalog inte kunde skapas som behövs för återskapning.", "Welmelio", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            // This is reached when the first dialog is cancelled, when a directory cannot be
            // created, or when the download dialog is not closed with OK.
            return false; //Error
        }
    }
}
