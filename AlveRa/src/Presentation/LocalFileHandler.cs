using System;
using System.Collections.Generic;
using System.IO;
using AlveRa.Settings;
using AlveRa.Properties;
using AlveRa.Common;
using Welmelio.Common.IO;
using Welmelio.Common.Presentation;
using Welmelio.Common.Security;
using Welmelio.Native.Security;
using Welmelio.Common.Win32;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace AlveRa.Presentation
{
	
	public class LocalFileHandler : FileHandler
	{
		public LocalFileHandler(MenuHandler menuHandler) : base(menuHandler)
		{
		}
		
		/// <summary>
		/// The container keeps the full path together with the settings of the protected folder
		/// that owns the file. Later actions read both back from CustomData.
		/// </summary>
		ListViewItemDescriptor GetFileDescriptor(FileSystemEntry fileEntry, FolderSettings folderSettings)
		{
			CustomDataContainer customData = new CustomDataContainer();
			customData.FullName = fileEntry.FullName;
			customData.FolderSettings = folderSettings;
			
			ListViewItemDescriptor desc = new ListViewItemDescriptor(fileEntry);
			desc.Name = FileSystemHelper.GetFileName(fileEntry.FullName);
			
			desc.HandlerGuid = CoreSettings.Instance.GetGuid();
			// Add file properties to the tag.
			desc.CustomData = customData;
			
			desc.DisplayOptions |= DisplayOptions.CanDelete;
			desc.ContextMenu = menuHandler.GetLocalFileListMenu();
			
			// Get the file extension
			string extension = FileSystemHelper.GetExtension(customData.FullName);
			// A file without an extension falls back to one shared "defaultIcon" key, so all such
			// files share one cached icon.
			if(extension != string.Empty)
			{
				desc.IconKey = extension;
				desc.BigIcon = IconHandler.GetIconFromExtention(desc.IconKey, true);
				desc.SmallIcon = IconHandler.GetIconFromExtention(desc.IconKey, false);
			}
			else
			{
				desc.IconKey = "defaultIcon";
				desc.BigIcon = System.Drawing.SystemIcons.WinLogo;
				desc.SmallIcon = System.Drawing.SystemIcons.WinLogo;
			}		
			
			return desc;
		}
		
		List<ListViewItemDescriptor> BuildFileDescriptorList(List<FileSystemEntry> fileEntries, FolderSettings folderSettings, GlobalSettings globalSettings)
		{
			List<ListViewItemDescriptor> list = new List<ListViewItemDescriptor>();
			
			foreach(FileSystemEntry fileEntry in fileEntries)
			{				
				// A file that fails the filter is still listed. It is only marked Expired, so it
				// stays visible.
				bool valid = Filter.FileValid(fileEntry.FullName, folderSettings, globalSettings);								
				ListViewItemDescriptor desc = GetFileDescriptor(fileEntry, folderSettings);
				list.Add(desc);
				
				if(!valid)
				{
					desc.DisplayOptions |= DisplayOptions.Expired;
				}
			}
			
			return list;
		}
		
		/// <summary>
		/// Returns null, not an empty list, when the parent is expired or missing, or when listing
		/// fails with an access, COM or not-found error.
		/// </summary>
		public override List<ListViewItemDescriptor> GetFiles(TreeNodeDescriptor parent)
		{
			List<ListViewItemDescriptor> list = null;
			
			// If the parent folder has been marked as expired or missing we return null here
			if((parent.DisplayOptions & DisplayOptions.Expired) == DisplayOptions.Expired||(parent.DisplayOptions & DisplayOptions.DirectoryMissing) == DisplayOptions.DirectoryMissing)				{
				return list;
			}
			
			// Get the properties for the parent folder
			FolderSettings folderSettings = ((CustomDataContainer)parent.CustomData).FolderSettings;
			// Get the global settings
			GlobalSettings globalSettings = CoreSettings.Instance.GetGlobalSettings();
		
			// The backup and restore privileges are enabled for the whole listing. Leaving the
			// using block drops them again.
			using(new NtPrivileges(NtPrivilege.SE_BACKUP_NAME|NtPrivilege.SE_RESTORE_NAME)) // Enable the backup and restore privileges
			{
			
				// Impersonation covers network folders, and redirected folders that have a user
				// name stored, so the listing runs under the stored account.
				NtImpersonator impersonator = null;
				
				// Special case for networkFolders
				// We need to impersonate the user to get access
				if((folderSettings.Options & FolderOptions.NetworkFolder) == FolderOptions.NetworkFolder || ((folderSettings.Options & FolderOptions.RedirectedFolder) == FolderOptions.RedirectedFolder && folderSettings.UserName != string.Empty))
				{
					string domainName = FileSystemHelper.GetDomainName(folderSettings.FolderName);
					impersonator = new NtImpersonator(folderSettings.UserName, domainName, folderSettings.Password);
				}
				
				try
				{
					List<FileSystemEntry> fileEntries = FileSystemHelper.GetFiles(((CustomDataContainer)parent.CustomData).FullName, false, false);
					list = BuildFileDescriptorList(fileEntries, folderSettings, globalSettings);
				}
				catch(UnauthorizedAccessException)
				{
					// Just skip this file
				}
            	catch(COMException)
				{
					// Just skip this file
				}	
				catch(DirectoryNotFoundException)
				{
					// Just skip this file
				}
				catch(FileNotFoundException)
				{
					// Just skip this file
				}	
				finally
				{
					// The impersonation also ends when listing failed, caught or not.
					if(impersonator != null)
					{
						impersonator.Dispose();
					}
				}
			}
			
			// Sort the list
			if(list != null)
			{
				list.Sort();
			}
			
			return list;
		}
		
		/// <summary>
		/// Failures are reported in a message box only when a UI is attached. Otherwise they are
		/// dropped without notice.
		/// </summary>
		public void Open(ListViewItemDescriptor fd)
		{
			// Get the full name
			string fullName = ((CustomDataContainer)fd.CustomData).FullName;
			try
			{
				// This is just a test to see if the file (and the folder) exists
				FileSystemHelper.GetDirectories(FileSystemHelper.GetDirectoryName(fullName), false, false);
				// The shell opens the path with the program associated with its type.
				System.Diagnostics.Process.Start(fullName);
			}
			catch(UnauthorizedAccessException)
			{
				if(mainUI != null)
				{
					mainUI.ShowMessageBox("Åtkomst till \"" + fullName + "\" nekad", "Åtkomst nekad", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
				}
			}
			catch(COMException)
			{
				if(mainUI != null)
				{
					mainUI.ShowMessageBox("Åtkomst till \"" + fullName + "\" nekad", "Åtkomst nekad", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
				}
			}			
			catch(Exception exc)
			{
				if(mainUI != null)
				{
					mainUI.ShowMessageBox(exc.Message, exc.GetType().ToString(), MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
			}
		}
	}
}
