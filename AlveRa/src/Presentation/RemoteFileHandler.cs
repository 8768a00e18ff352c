using System;
using System.Collections.Generic;
using Welmelio.Common.Presentation;
using System.Xml;
using Welmelio.Common.Communication;
using Welmelio.Common.Win32;
using Welmelio.Common.IO;
using AlveRa.Common;
using System.IO;
using Welmelio.Common.Security;
using System.Windows.Forms;
using AlveRa.Presentation.Dialogs;
using System.Drawing;
using AlveRa.Settings;

namespace AlveRa.Presentation
{
    /// <summary>
    /// Lists and restores files kept on the backup server for a given point in time, as opposed to
    /// files on the local disk.
    /// </summary>
    public class RemoteFileHandler : FileHandler
    {
        /// <summary>
        /// Creates a new instance 
        /// </summary>
		public RemoteFileHandler(MenuHandler menuHandler)
            : base(menuHandler)
        {
        }

        /// <summary>
        /// Get the file info for a <see cref="XmlNode"/> containing file list info
        /// </summary>
        /// <param name="remoteFile">The <see cref="XmlNode"/> for the file</param>
        /// <param name="parent">The parent of the file to be returned</param>
        /// <returns>A <see cref="ListViewItemDescriptor"/> containing information for the file</returns>
        private ListViewItemDescriptor GetFileDescriptor(XmlNode remoteFile, TreeNodeDescriptor parent)
        {
            ListViewItemDescriptor fileItem = new ListViewItemDescriptor();

            CustomDataContainer customData = new CustomDataContainer();
            // The server sends names encoded; the decoded name is appended to the parent's full
            // path with the platform separator.
            customData.FullName = ((CustomDataContainer)parent.CustomData).FullName + Path.DirectorySeparatorChar + Welmelio.Common.Security.StringCryptoHelper.DecodeString(remoteFile.Attributes["name"].Value);

            fileItem.HandlerGuid = CoreSettings.Instance.GetGuid();
            fileItem.CustomData = customData;
            fileItem.DisplayOptions = DisplayOptions.ReadOnly;
            // Shadowed entries stay in the list but are marked hidden rather than removed.
            if (remoteFile.Attributes["shadowed"] != null && bool.Parse(remoteFile.Attributes["shadowed"].Value))
                fileItem.DisplayOptions = DisplayOptions.Hidden;

            fileItem.Name = FileSystemHelper.GetFileName(customData.FullName);
            // The server date is read as UTC by appending "Z"; all three timestamps get that
            // single value because the server gives only one date.
            fileItem.CreateTimeUtc = fileItem.LastAccessTimeUtc = fileItem.LastWriteTimeUtc = DateTime.Parse(remoteFile.Attributes["date"].Value + "Z").ToUniversalTime();
            fileItem.Size = long.Parse(remoteFile.Attributes["size"].Value);
            fileItem.FileID = ulong.Parse(remoteFile.Attributes["fileListId"].Value);

            string extension = FileSystemHelper.GetExtension(fileItem.Name);
            // Files without an extension share one default icon under the key "defaultIcon".
            if (extension != string.Empty)
            {
                fileItem.IconKey = extension;
                fileItem.BigIcon = IconHandler.GetIconFromExtention(fileItem.IconKey, true);
                fileItem.SmallIcon = IconHandler.GetIconFromExtention(fileItem.IconKey, false);
            }
            else
            {
                fileItem.IconKey = "defaultIcon";
                fileItem.BigIcon = SystemIcons.WinLogo;
                fileItem.SmallIcon = SystemIcons.WinLogo;
            }

            return fileItem;
        }

        /// <summary>
        /// Gets a list of <see cref="ListViewItemDescriptor"/> objects for the current time
        /// </summary>
        /// <param name="parent">The <see cref="TreeNodeDescriptor"/> whos files to return</param>
        /// <returns>List of <see cref="ListViewItemDescriptor"/>objects</returns>
        public override List<ListViewItemDescriptor> GetFiles(TreeNodeDescriptor parent)
        {
            // The current local time is used, so the listing shows the latest saved state.
            return this.GetFiles(DateTime.Now, parent);
        }

        /// <summary>
        /// Gets a list of <see cref="ListViewItemDescriptor"/> objects for a given time
        /// </summary>
        /// <param name="time">The date and time</param>
        /// <param name="parent">The <see cref="TreeNodeDescriptor"/> whos files to return</param>
        /// <returns>List of <see cref="ListViewItemDescriptor"/></returns>
        public override List<ListViewItemDescriptor> GetFiles(DateTime time, TreeNodeDescriptor parent)
        {
            List<ListViewItemDescriptor> fileInfos = new List<ListViewItemDescriptor>();
            XmlDocument doc = Communicator.GetFileList(time, parent.FileID);

            XmlNode remoteFile = null;
            // Incomplete uploads are removed one at a time from the whole document, and the search
            // starts again after each removal, before the shadow patching and listing run.
            while ((remoteFile = doc.SelectSingleNode("descendant::file[@complete='false']")) != null)
            {
                remoteFile.ParentNode.RemoveChild(remoteFile);
            }

            doc = ShadowHandler.PatchFileList(doc, false);

            // Only direct file children of the root filelist element are listed.
            XmlNodeList lastSavedFiles = doc["filelist"].SelectNodes("child::file");
            foreach (XmlNode savedFile in lastSavedFiles)
            {
                fileInfos.Add(GetFileDescriptor(savedFile, parent));
            }

            fileInfos.Sort();

            return fileInfos;
        }

        public bool Restore(DateTime time, List<ListViewItemDescriptor> files)
        {
            FolderBrowserDialog dialog = new FolderBrowserDialog();
            dialog.Description = "Välj katalog att återskapa filer till";
            dialog.ShowNewFolderButton = true;

            // The user picks a destination folder. True is returned only when both the folder
            // dialog and the download dialog end with OK.
            if (mainUI.ShowDialog(dialog) == DialogResult.OK)
            {
                FileSystemEntry startFolder = FileSystemHelper.GetDirectory(dialog.SelectedPath);
                DownloadDialog downloadDialog = new DownloadDialog(startFolder, files, time);
                if (this.mainUI.ShowForm(downloadDialog) == DialogResult.OK)
                    return true;
            }
            return false;
        }
    }
}
