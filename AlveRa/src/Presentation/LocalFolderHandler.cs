/*
 * Builds the tree nodes for configured folders and their subfolders. GetFolders answers three
 * kinds of request. No parent gives the three category roots from the base class. A category root
 * gives one node per configured folder of that category. Any other node gives its subdirectories
 * when its settings include them. Every node below the roots carries a CustomDataContainer with
 * its full path and the FolderSettings of the configured folder it came from, which the file
 * listing and RemoveFolder read back later.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AlveRa.Settings;
using AlveRa.Properties;
using AlveRa.Common;
using System.Drawing;
using Welmelio.Common.IO;
using Welmelio.Common.Presentation;
using Welmelio.Common.Security;
using Welmelio.Native.Security;
using Welmelio.Common.Win32;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace AlveRa.Presentation
{
	
	public class LocalFolderHandler : FolderHandler
	{
		/// <summary>
		/// Loaded once in the constructor and shared by every folder node this handler creates.
		/// </summary>
		Icon openFolderIcon;
		Icon closedFolderIcon;
		
		public LocalFolderHandler(MenuHandler menuHandler) : base(menuHandler)
		{
			openFolderIcon = IconHandler.GetFolderIcon(true, false);
			closedFolderIcon = IconHandler.GetFolderIcon(false, false);
		}
		
		/// <summary>
		/// DisplayOptions is assigned here rather than combined, which replaces whatever the
		/// TreeNodeDescriptor constructor set; callers then add AccessDenied, DirectoryMissing or
		/// Expired on top.
		/// </summary>
		TreeNodeDescriptor GetFolderDescriptor(FileSystemEntry fileEntry, FolderSettings folderSettings)
		{
			TreeNodeDescriptor desc = new TreeNodeDescriptor(fileEntry);
			
			CustomDataContainer customData = new CustomDataContainer();
			customData.FullName = fileEntry.FullName;
			customData.FolderSettings = folderSettings;
			
			desc.Name = FileSystemHelper.GetFileName(fileEntry.FullName);
			desc.HandlerGuid = CoreSettings.Instance.GetGuid();
			// Add file properties to the tag.
			desc.CustomData = customData;
					
			// Ordinal string match: only the configured folder itself gets the root-folder menu,
			// and any path below it gets the subfolder menu.
			if(customData.FullName == folderSettings.FolderName)
			{
				// Top
				desc.ContextMenu = menuHandler.GetLocalRootFolderMenu();
			}
			else
			{
				// Sub
				desc.ContextMenu = menuHandler.GetLocalSubFolderMenu();
			}
			desc.OpenIcon = openFolderIcon;
			desc.OpenIconKey = "folder_open";
			desc.ClosedIcon = closedFolderIcon;
			desc.ClosedIconKey = "folder_closed";
			
			// A missing directory gets only DirectoryMissing, so it loses CanDelete and is never
			// marked LazyExpand.
			if(FileSystemHelper.Exists(customData.FullName))
			{
				desc.DisplayOptions = DisplayOptions.CanDelete;
				try
				{
					// LazyExpand is set only when subfolders are included and at least one exists.
					// A denied listing keeps CanDelete and adds AccessDenied, while any other
					// exception propagates to the caller.
					if((folderSettings.Options & FolderOptions.IncludeSubDirs) == FolderOptions.IncludeSubDirs && FileSystemHelper.GetDirectories(customData.FullName, false, false).Count > 0)
					{
						desc.DisplayOptions |= DisplayOptions.LazyExpand;
					}
				}
				catch(UnauthorizedAccessException)
				{
					desc.DisplayOptions |= DisplayOptions.AccessDenied;
				}
			}
			else
			{
				desc.DisplayOptions = DisplayOptions.DirectoryMissing;
			}
			
			if((folderSettings.Options & FolderOptions.RemotelyAdministered) == FolderOptions.RemotelyAdministered)
			{
				// This folder is remotely administered
				desc.remotelyManaged = true;
			}
			
			return desc;
		}
		
		List<TreeNodeDescriptor> BuildFolderDescriptorList(List<FileSystemEntry> folderEntries, FolderSettings folderSettings, GlobalSettings globalSettings)
		{
			List<TreeNodeDescriptor> list = new List<TreeNodeDescriptor>();
			
			foreach(FileSystemEntry fileEntry in folderEntries)
			{				
				bool valid = Filter.FileValid(fileEntry.FullName, folderSettings, globalSettings);								
				TreeNodeDescriptor desc = GetFolderDescriptor(fileEntry, folderSettings);
				list.Add(desc);
				
				// Entries rejected by Filter.FileValid are marked Expired and lose LazyExpand;
				// LocalFileHandler.GetFiles also returns null for an Expired parent.
				if(!valid)
				{
					desc.DisplayOptions |= DisplayOptions.Expired;
					desc.DisplayOptions &= ~DisplayOptions.LazyExpand;
				}
			}
			
			return list;
		}
		
		public override List<TreeNodeDescriptor> GetFolders(TreeNodeDescriptor parent)
		{
			List<TreeNodeDescriptor> list = null;
			
			// The category roots need no filesystem access, so privileges and impersonation are
			// not set up for this case.
			if(parent == null)
			{
				list = GetRootFolders(RootFilter.AllFolders);
			}
			else
			{
				using(new NtPrivileges(NtPrivilege.SE_BACKUP_NAME|NtPrivilege.SE_RESTORE_NAME)) // Enable the backup and restore privileges
				{
				
					NtImpersonator impersonator = null;
					
					if(parent == localFoldersRoot || parent == removableFoldersRoot || parent == networkFoldersRoot)
					{
						list = new List<TreeNodeDescriptor>();
					
						// The root's CustomData is the FolderOptions value set in FolderHandler's
						// constructor and selects the configured folders that belong under this
						// root. These top-level folders are not passed through Filter.FileValid.
						foreach(FolderSettings folderSettings in CoreSettings.Instance.GetFolders((FolderOptions?)parent.CustomData))
						{
							FileSystemEntry fileEntry = null;
							TreeNodeDescriptor desc = null;
							
							// Special case for networkFolders
							// We need to impersonate the user to get access
							if((folderSettings.Options & FolderOptions.NetworkFolder) == FolderOptions.NetworkFolder && folderSettings.UserName != string.Empty)
							{
								string domainName = FileSystemHelper.GetDomainName(folderSettings.FolderName);
								impersonator = new NtImpersonator(folderSettings.UserName, domainName, folderSettings.Password);
							}
							
							// GetDirectory throws when the folder is missing or unreachable. Each
							// catch substitutes an entry with the configured path, size 0, the
							// Directory attribute and MinValue times, so the folder still appears,
							// marked AccessDenied or DirectoryMissing.
							try
							{
								// This test will tell us whether the folder exists or not
								fileEntry = FileSystemHelper.GetDirectory(folderSettings.FolderName);
								desc = GetFolderDescriptor(fileEntry, folderSettings);
							}
							catch(UnauthorizedAccessException)
							{
								// Folder couldn't be accessed with current credentials
								fileEntry = new FileSystemEntry(folderSettings.FolderName, 0, FileAttributes.Directory, DateTime.MinValue.ToUniversalTime(), DateTime.MinValue.ToUniversalTime(), DateTime.MinValue.ToUniversalTime());
								desc = GetFolderDescriptor(fileEntry, folderSettings);
								desc.DisplayOptions |= DisplayOptions.AccessDenied;
							}
							catch(COMException)
							{
								// Folder couldn't be accessed with current credentials
								fileEntry = new FileSystemEntry(folderSettings.FolderName, 0, FileAttributes.Directory, DateTime.MinValue.ToUniversalTime(), DateTime.MinValue.ToUniversalTime(), DateTime.MinValue.ToUniversalTime());
								desc = GetFolderDescriptor(fileEntry, folderSettings);
								desc.DisplayOptions |= DisplayOptions.AccessDenied;
							}
							catch(DirectoryNotFoundException)
							{
								// Folder missing
								fileEntry = new FileSystemEntry(folderSettings.FolderName, 0, FileAttributes.Directory, DateTime.MinValue.ToUniversalTime(), DateTime.MinValue.ToUniversalTime(), DateTime.MinValue.ToUniversalTime());
								desc = GetFolderDescriptor(fileEntry, folderSettings);
								desc.DisplayOptions |= DisplayOptions.DirectoryMissing;
							}
							catch(FileNotFoundException)
							{
								// Folder missing
								fileEntry = new FileSystemEntry(folderSettings.FolderName, 0, FileAttributes.Directory, DateTime.MinValue.ToUniversalTime(), DateTime.MinValue.ToUniversalTime(), DateTime.MinValue.ToUniversalTime());
								desc = GetFolderDescriptor(fileEntry, folderSettings);
								desc.DisplayOptions |= DisplayOptions.DirectoryMissing;
							}
							finally
							{
								if(impersonator != null)
								{
									impersonator.Dispose();
								}
							}
							
							// Top-level nodes show the full configured path instead of the last
							// path segment set by GetFolderDescriptor.
							desc.Name = ((CustomDataContainer)desc.CustomData).FullName;
							
							if((folderSettings.Options & FolderOptions.RemotelyAdministered) == FolderOptions.RemotelyAdministered)
							{
								// This folder is remotely administered
								desc.remotelyManaged = true;
							}
							
							if(desc != null)
							{
								list.Add(desc);
							}
						}
					}
					else
					{
						// Get the fullname
						string parentPath = ((CustomDataContainer)parent.CustomData).FullName;
						
						// Get the folder properties
						FolderSettings folderSettings = ((CustomDataContainer)parent.CustomData).FolderSettings;
						
						// Get the global settings
						GlobalSettings globalSettings = CoreSettings.Instance.GetGlobalSettings();
						
						// Without IncludeSubDirs the list stays null, the same result as an
						// UnauthorizedAccessException from the listing below.
						if((folderSettings.Options & FolderOptions.IncludeSubDirs) == FolderOptions.IncludeSubDirs)
						{
							// Special case for networkFolders
							// We need to impersonate the user to get access
							if((folderSettings.Options & FolderOptions.NetworkFolder) == FolderOptions.NetworkFolder && folderSettings.UserName != string.Empty)
							{
								string domainName = FileSystemHelper.GetDomainName(folderSettings.FolderName);
								impersonator = new NtImpersonator(folderSettings.UserName, domainName, folderSettings.Password);
							}
							
							try
							{
								// Each child receives this parent's FolderSettings, so deeper
								// nodes keep using the configured folder's options, filter and
								// credentials.
								List<FileSystemEntry> folderEntries = FileSystemHelper.GetDirectories(parentPath, false, false);
								
								list = BuildFolderDescriptorList(folderEntries, folderSettings, globalSettings);
							}
							catch(UnauthorizedAccessException)
							{
								// Could be thrown if we lacked access to one folder in the mapping
							}
							finally
							{
								if(impersonator != null)
								{
									impersonator.Dispose();
								}
							}
						}
					}
				} // Using(NtPrivileges)
			
			} // if(parent == null)
			
			// A null result stays null rather than becoming an empty list, so callers can tell "no
			// listing" apart from an empty folder.
			if(list != null)
			{
				list.Sort();
			}
			
			return list;
		}		
		
		/// <summary>
		/// Returns true only when the user confirms and CoreSettings reports the removal. Category
		/// roots hold a FolderOptions value rather than a CustomDataContainer, so they are never
		/// removed here. A subfolder node carries its configured folder's settings, so confirming
		/// on it names and removes that configured folder.
		/// </summary>
		public bool RemoveFolder(TreeNodeDescriptor folder)
		{
			FolderSettings fs = null;
			if(folder.CustomData is CustomDataContainer)
			{
				fs = ((CustomDataContainer)folder.CustomData).FolderSettings;
			}
			
			// Without a UI no confirmation can be shown, so nothing is removed.
			if(mainUI != null && fs != null)
			{
				DialogResult result = mainUI.ShowMessageBox("Är du säker på att du vill ta bort \"" + fs.FolderName + "\"?", "Ta bort katalog", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
				if(result == DialogResult.Yes)
				{
					return CoreSettings.Instance.RemoveFolder(fs.FolderName);
				}
			}
			
			return false;
		}	
					
	}
}
