/*
 * Adds the browsing, restore and menu side on top of Core's settings logic. Initialize creates a
 * single MenuHandler and passes it to four handlers for local and remote folders and files. It
 * also relays CoreSettings.SettingsChanged as PluginContentChanged. Each public member checks the
 * initialized flag, so before Initialize they return empty lists or false, or do nothing, and a
 * SetMainUI call made then is lost.
 */
using System;
using System.Collections.Generic;
using Welmelio.Common.PluginSystem;
using System.Windows.Forms;
using Welmelio.Common.Presentation;
using AlveRa.Presentation;
using AlveRa.Settings;
namespace AlveRa
{
    public class CoreGUI : Core, IGUIPlugin
    {
        /// <summary>
        /// The empty delegate lets the event be raised without a null check.
        /// </summary>
        public event PluginEventHandler PluginContentChanged = delegate { };
        /// <summary>
        /// Set only by Initialize; every public member checks it before touching a handler field,
        /// which stays null until then.
        /// </summary>
        private bool initialized;
        
        private MenuHandler menuHandler;
        private LocalFolderHandler localFolderHandler;
        private LocalFileHandler localFileHandler;

        private RemoteFolderHandler remoteFolderHandler;
        private RemoteFileHandler remoteFileHandler;

        public CoreGUI()
        {
            initialized = false;
        }

        /// <summary>
        /// Relays any settings change as a content change, passing this plugin in the args so the
        /// host knows which plugin to refresh.
        /// </summary>
        void CoreSettingsChanged(object sender, EventArgs e)
        {
            PluginContentChanged(sender, new PluginEventArgs(this));
        }

        #region IPlugin Members

        /// <summary>
        /// All four handlers share one MenuHandler instance. Each call adds another SettingsChanged
        /// subscription, so a second call would relay each change twice.
        /// </summary>
        public override void Initialize()
        {
            menuHandler = new MenuHandler();
            localFolderHandler = new LocalFolderHandler(menuHandler);
            localFileHandler = new LocalFileHandler(menuHandler);

            remoteFolderHandler = new RemoteFolderHandler(menuHandler);
            remoteFileHandler = new RemoteFileHandler(menuHandler);
            
            CoreSettings.Instance.SettingsChanged += CoreSettingsChanged;
            initialized = true;
        }

        #endregion

        #region IGUIPlugin Members

        /// <summary>
        /// Sets the same UI on the menu handler and all four handlers; it must come after
        /// Initialize or nothing is stored.
        /// </summary>
        public void SetMainUI(Welmelio.Common.Presentation.IMainUI mainUI)
        {
            if (initialized)
            {
                menuHandler.MainUI = mainUI;
                localFileHandler.MainUI = mainUI;
                localFolderHandler.MainUI = mainUI;
                remoteFolderHandler.MainUI = mainUI;
                remoteFileHandler.MainUI = mainUI;
            }
        }
        public bool SaveSettings()
        {
            // Short-circuits, so before Initialize it returns false without saving.
            return (initialized && CoreSettings.Instance.Save());
        }

        

        public List<ToolStripMenuItem> GetAddMenuItems()
        {
            if (initialized)
                return menuHandler.GetAddMenuItems();
            return new List<ToolStripMenuItem>();
        }

        public List<ToolStripMenuItem> GetToolsMenus()
        {
            if(initialized)
                return menuHandler.GetToolsMenus();
            return new List<ToolStripMenuItem>();
        }

        public bool RemoveFolder(TreeNodeDescriptor folder)
        {
            // Only the local folder handler removes folders; remote folders have no removal path
            // here.
            return (initialized && localFolderHandler.RemoveFolder(folder));
        }

        public void Open(ListViewItemDescriptor fd)
        {
            if (initialized)
                localFileHandler.Open(fd);
        }

        public List<TreeNodeDescriptor> GetLocalFolders(TreeNodeDescriptor parent)
        {
            if (initialized)
                return localFolderHandler.GetFolders(parent);
            return new List<TreeNodeDescriptor>();
        }

        public List<ListViewItemDescriptor> GetLocalFiles(TreeNodeDescriptor parent)
        {
            if (initialized)
                return localFileHandler.GetFiles(parent);
            return new List<ListViewItemDescriptor>();
        }

        #region IGUIPlugin Members

        /// <summary>
        /// The time argument selects which backed-up state of the remote tree is listed.
        /// </summary>
        public List<TreeNodeDescriptor> GetRemoteFolders(DateTime time, TreeNodeDescriptor parent)
        {
            if (initialized)
                return remoteFolderHandler.GetFolders(time, parent);
            return new List<TreeNodeDescriptor>();
        }

        public List<ListViewItemDescriptor> GetRemoteFiles(DateTime time, TreeNodeDescriptor parent)
        {
            if (initialized)
                return remoteFileHandler.GetFiles(time, parent);

            return new List<ListViewItemDescriptor>();
        }

        #endregion

        #region IGUIPlugin Members


        /// <summary>
        /// Restoration goes through the remote handlers with the same time used to list the items.
        /// </summary>
        public bool RestoreFiles(DateTime time, List<ListViewItemDescriptor> files)
        {
            return (initialized && remoteFileHandler.Restore(time, files));
        }

        public bool RestoreFolders(DateTime time, List<TreeNodeDescriptor> folders)
        {
            return (initialized && remoteFolderHandler.Restore(time, folders));
        }

        #endregion
    }
}
#endregion
