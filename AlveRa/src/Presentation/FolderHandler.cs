/*
 * Provides the shared base for folder-tree handlers. The constructor builds three fixed category
 * nodes (local, removable and network), and each one stores the FolderOptions value for its
 * category. GetRootFolders returns a chosen subset of those nodes. Subclasses override GetFolders
 * and tell the category nodes apart by reference identity, so these three instances must stay the
 * same for the handler's lifetime. MainUI is set through a property rather than the constructor,
 * so it can be null.
 */
using System;
using System.Collections.Generic;
using Welmelio.Common.IO;
using Welmelio.Common.Presentation;
using Welmelio.Common.Security;
using AlveRa.Common;
using AlveRa.Properties;
using AlveRa.Settings;
using Welmelio.Native.Security;
using Welmelio.Common.Win32;
using System.Windows.Forms;

namespace AlveRa.Presentation
{
	public abstract class FolderHandler
	{
		/// <summary>
		/// Null until MainUI is assigned; subclasses check it before showing any dialog.
		/// </summary>
		protected IMainUI mainUI;
		protected MenuHandler menuHandler;
		
		/// <summary>
		/// Each root keeps its category in CustomData as a FolderOptions value, which
		/// LocalFolderHandler casts back to choose the configured folders listed under that root.
		/// </summary>
		protected TreeNodeDescriptor localFoldersRoot;
		protected TreeNodeDescriptor removableFoldersRoot;
		protected TreeNodeDescriptor networkFoldersRoot;
		
		/// <summary>
		/// Bit flags so callers can combine categories; RedirectedFolders has no root node, so
		/// GetRootFolders adds nothing for that bit.
		/// </summary>
		[Flags]
		protected enum RootFilter
		{
			LocalFolders		= 0x01,
			RemovableFolders	= 0x02,
			NetworkFolders		= 0x04,
			RedirectedFolders	= 0x08,
			AllFolders			= LocalFolders|RemovableFolders|NetworkFolders|RedirectedFolders
		}
		
		public FolderHandler(MenuHandler menuHandler)
		{
			this.menuHandler = menuHandler;
			
			// Local
			localFoldersRoot = new TreeNodeDescriptor();
			localFoldersRoot.HandlerGuid = CoreSettings.Instance.GetGuid();
			localFoldersRoot.Name = "Lokala kataloger";
			localFoldersRoot.DisplayOptions = DisplayOptions.CanDelete|DisplayOptions.LazyExpand;
			localFoldersRoot.OpenIcon = Resources.fixed_icon;
			// Each icon key joins a distinct prefix per root and per open/closed state with the
			// guid, so the six keys differ from each other.
			localFoldersRoot.OpenIconKey = "lo_"+CoreSettings.Instance.GetGuid().ToString();
			localFoldersRoot.ClosedIcon = Resources.fixed_icon;
			localFoldersRoot.ClosedIconKey = "lc_"+CoreSettings.Instance.GetGuid().ToString();
			localFoldersRoot.CustomData = FolderOptions.LocalFolder;
			
			// Removable
			removableFoldersRoot = new TreeNodeDescriptor();
			removableFoldersRoot.HandlerGuid = CoreSettings.Instance.GetGuid();
			removableFoldersRoot.Name = "Löstagbar media";
			removableFoldersRoot.DisplayOptions = DisplayOptions.CanDelete|DisplayOptions.LazyExpand;
			removableFoldersRoot.OpenIcon = Resources.removable_icon;
			removableFoldersRoot.OpenIconKey = "ro_"+CoreSettings.Instance.GetGuid().ToString();
			removableFoldersRoot.ClosedIcon = Resources.removable_icon;
			removableFoldersRoot.ClosedIconKey = "rc_"+CoreSettings.Instance.GetGuid().ToString();
			removableFoldersRoot.CustomData = FolderOptions.RemovableMedia;			
			
			// Network
			networkFoldersRoot = new TreeNodeDescriptor();
			networkFoldersRoot.HandlerGuid = CoreSettings.Instance.GetGuid();
			networkFoldersRoot.Name = "Nätverkskataloger";
			networkFoldersRoot.DisplayOptions = DisplayOptions.CanDelete|DisplayOptions.LazyExpand;
			networkFoldersRoot.OpenIcon = Resources.network_icon;
			networkFoldersRoot.OpenIconKey = "no_"+CoreSettings.Instance.GetGuid().ToString();
			networkFoldersRoot.ClosedIcon = Resources.network_icon;
			networkFoldersRoot.ClosedIconKey = "nc_"+CoreSettings.Instance.GetGuid().ToString();
			networkFoldersRoot.CustomData = FolderOptions.NetworkFolder;
		}
		
		public IMainUI MainUI
		{
			get { return mainUI; }
			set { mainUI = value; }
		}
	
		/// <summary>
		/// Tests each bit on its own, so the order is always local, removable, network. For
		/// example, LocalFolders|NetworkFolders (0x05) yields [local, network], and a zero filter
		/// yields an empty list. The same instances are returned on every call.
		/// </summary>
		protected virtual List<TreeNodeDescriptor> GetRootFolders(RootFilter filter)
		{
			List<TreeNodeDescriptor> list = new List<TreeNodeDescriptor>();
			
			if((filter & RootFilter.LocalFolders) == RootFilter.LocalFolders)
			{
				list.Add(localFoldersRoot);
			}
			
			if((filter & RootFilter.RemovableFolders) == RootFilter.RemovableFolders)
			{
				list.Add(removableFoldersRoot);				
			}
			
			if((filter & RootFilter.NetworkFolders) == RootFilter.NetworkFolders)
			{
				list.Add(networkFoldersRoot);
			}
			
			return list;
		}
		
		/// <summary>
		/// The null result here means there is no child list; LocalFolderHandler overrides this
		/// overload.
		/// </summary>
		public virtual List<TreeNodeDescriptor> GetFolders(TreeNodeDescriptor parent)
		{
			// This should just return null
			return null;
		}
		
		/// <summary>
		/// LocalFolderHandler does not override this time-based overload, so it also returns null
		/// there.
		/// </summary>
		public virtual List<TreeNodeDescriptor> GetFolders(DateTime time, TreeNodeDescriptor parent)
		{
			// This should just return null
			return null;
		}
		
		
	}
}
