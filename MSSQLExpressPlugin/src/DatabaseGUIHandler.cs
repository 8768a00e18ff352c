/*
 * Supplies tree and list descriptors for the GUI. The local tree goes from saved connections to
 * databases, then capability categories, then entries, and each level is told apart by the type
 * stored in CustomData. The remote tree reads the directory listing under the default root and
 * splits each directory name into a server and a database. Restore passes the full directory name,
 * kept as string CustomData on database nodes, to RestoreMananger. The main UI reference sits in a
 * static field on DatabasePluginBase.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml;
using Welmelio.Common.PluginSystem;
using Welmelio.Common.Presentation;
using Welmelio.Common.Communication;
using Welmelio.Common.LogSystem;

namespace MSSQLExpressPlugin
{
    class DatabaseGUIHandler : DatabasePluginBase, IGUIPlugin
    {
        #region IGUIPlugin Members
        /// <summary>
        /// A null parent produces one root node per entry in the Connections setting. A connection
        /// string whose connector cannot be built is logged and skipped, so the list can be shorter
        /// than the setting.
        /// </summary>
        public List<TreeNodeDescriptor> GetLocalFolders(TreeNodeDescriptor parent)
        {
            List<TreeNodeDescriptor> tv = new List<TreeNodeDescriptor>();

            if (parent == null)
            {
                foreach (String s in getSettings().getList("Connections"))
                {
                    DatabaseConnector connector = null;
                    try
                    {
                        connector = new MSSQLConnector(s);
                    }
                    catch (ArgumentException) { }
                    if (connector == null)
                    {
                        Log.Instance.WriteLine(LogLevel.ERROR, "Kunde inte hitta anslutningsmetod för: " + s);
                        continue;
                    }
                    DatabasePluginInstance instance = new DatabasePluginInstance(this, connector);

                    TreeNodeDescriptor t = GUIHelpers.createTreeNodeDescriptor(instance.connector.getDisplayName(), instance);
                    t.ContextMenu = menuHandler.getLocalRootFolderMenu();
                    tv.Add(t);

                }
            }
            else if (parent.CustomData is DatabasePluginInstance)
            {
                // The instance node lists its databases. Each one is wrapped with a null tag,
                // which marks it as a database node for the next level.
                try
                {

                    DatabasePluginInstance inst = (DatabasePluginInstance)parent.CustomData;
                    foreach (string db in inst.connector.listDatabases())
                    {
                        TreeNodeDescriptor t = GUIHelpers.createTreeNodeDescriptor(db, new CustomDataWrapper(inst, null, db));
                        // BOLD is always set first, then XOR clears it when getBackupDataBase(db)
                        // is true. Databases marked for backup show normally and the rest show
                        // bold.
                        t.DisplayOptions |= DisplayOptions.BOLD;
                        if (inst.getBackupDataBase(db))
                        {
                            t.DisplayOptions ^= DisplayOptions.BOLD;
                        }
                        t.ContextMenu = menuHandler.getLocalDatabaseContexMenu(t);
                        tv.Add(t);
                    }
                }
                catch (Exception)
                {
                    DatabasePluginBase.mainUI.ShowMessageBox(
                        "Det gick inte att ansluta till databasen '" + ((DatabasePluginInstance)parent.CustomData).connector.ToString() + "' och" + Environment.NewLine + "ladda ner en lista på innehåll. Kontrollera inställningarna.",
                            "Kommunikation misslyckades",
                            System.Windows.Forms.MessageBoxButtons.OK,
                            System.Windows.Forms.MessageBoxIcon.Hand);
                    return tv;
                }
            }
            else if (parent.CustomData is CustomDataWrapper)
            {
                CustomDataWrapper wrapper = (CustomDataWrapper)parent.CustomData;
                if (wrapper.tag == null)
                {
                    // Only capabilities that are both in this map and in the connector's bitmask
                    // become category nodes, in enum order. Example: a mask of TABLES|VIEWS gives
                    // two nodes. The capability becomes the child's tag.
                    Dictionary<DatabaseCapabilities, string> translator = new Dictionary<DatabaseCapabilities, string>();
                    translator.Add(DatabaseCapabilities.TABLES, "Tabeller");
                    translator.Add(DatabaseCapabilities.PROCEDURES, "Procedurer");
                    translator.Add(DatabaseCapabilities.FUNCTIONS, "Funktioner");
                    translator.Add(DatabaseCapabilities.VIEWS, "Vyer");
                    foreach (DatabaseCapabilities cap in Enum.GetValues(typeof(DatabaseCapabilities)))
                    {
                        if (translator.ContainsKey(cap) && (wrapper.instance.connector.getCapabilities() & cap) != 0)
                        {
                            tv.Add(GUIHelpers.createTreeNodeDescriptor(translator[cap], new CustomDataWrapper(wrapper.instance, cap, wrapper.database)));
                        }
                    }
                }
                else if (wrapper.tag is DatabaseCapabilities)
                {
                    // Each entry becomes the child's tag, which lets GetLocalFiles list that
                    // entry's attributes.
                    foreach (DatabaseEntry entry in wrapper.instance.connector.listEntriesByType(wrapper.database, (DatabaseCapabilities)wrapper.tag))
                    {
                        tv.Add(GUIHelpers.createTreeNodeDescriptor(entry.name, new CustomDataWrapper(wrapper, entry)));
                    }
                }
            }
            return tv;
        }

        /// <summary>
        /// Only entry nodes produce items: one per attribute, named "key:value". A null value gives
        /// "key:" because string concatenation turns null into empty text.
        /// </summary>
        public List<ListViewItemDescriptor> GetLocalFiles(TreeNodeDescriptor parent)
        {
            List<ListViewItemDescriptor> lv = new List<ListViewItemDescriptor>();
            if (parent != null && parent.CustomData is CustomDataWrapper)
            {
                CustomDataWrapper wrapper = (CustomDataWrapper)parent.CustomData;

                if (wrapper.tag is DatabaseEntry)
                {
                    DatabaseEntry entry = (DatabaseEntry)wrapper.tag;
                    foreach (String key in entry.keys)
                    {
                        ListViewItemDescriptor it = new ListViewItemDescriptor();
                        it.Name = key + ":" + entry[key];
                        it.HandlerGuid = guid;
                        it.CustomData = wrapper;
                        lv.Add(it);
                    }
                }
            }
            return lv;
        }
        #endregion
        #region IPlugin
        public void Open(ListViewItemDescriptor fd)
        {
        }
        #region IPlugin Members

        /// <summary>
        /// The empty delegate lets contentChanged raise the event without a null check.
        /// </summary>
        public event PluginEventHandler PluginContentChanged =
             delegate(object sender, PluginEventArgs args) {};

        public MenuHandler menuHandler;
        #endregion
        internal void Refresh()
        {
        }
        #endregion

        public DatabaseGUIHandler()
        {
            menuHandler = new MenuHandler(this);
        }

        internal void contentChanged()
        {
            PluginContentChanged(this, new PluginEventArgs(this));
        }
        #region IGUIPlugin Members

        public void SetMainUI(IMainUI mainUI)
        {
            // The main UI is stored in a static field, so every DatabasePluginBase subclass sees
            // the same one.
            DatabasePluginBase._mainUI = mainUI;
        }

        public IMainUI GetMainUI()
        {
            return DatabasePluginBase._mainUI;
        }

        public bool SaveSettings()
        {
            return true;
        }

        public List<ToolStripMenuItem> GetAddMenuItems()
        {
            return new List<ToolStripMenuItem>();
        }

        public List<ToolStripMenuItem> GetToolsMenus()
        {
            return menuHandler.GetToolsMenu();
        }

        public List<TreeNodeDescriptor> GetRemoteFolders(DateTime time, TreeNodeDescriptor parent)
        {
            List<TreeNodeDescriptor> tv = new List<TreeNodeDescriptor>();

            try
            {
                // Used as a probe. Any exception means no remote root exists, and an empty list is
                // returned.
                DatabasePluginBase.Instance.GetDefaultRoot();
            }
            catch (Exception)
            {
                return tv; //no plugin databases registered!
            }

            // The top level shows one node per distinct server parsed from the directory names.
            // Names that fail to parse are skipped. Server nodes carry null CustomData, which the
            // next branch checks for.
            if (parent == null)
            {
                XmlDocument list = CommHelper.GetFileList(time, DatabasePluginBase.Instance.GetDefaultRoot());
                XmlNodeList nodel = list["filelist"].SelectNodes("child::directory");
                List<string> servers = new List<string>();
                foreach (XmlNode node in nodel)
                {
                    try
                    {
                        string server = Utils.serverAndDatabaseUIDToServerDN(node.Attributes["name"].Value);
                        if (!servers.Contains(server))
                        {
                            servers.Add(server);
                            TreeNodeDescriptor t = GUIHelpers.createTreeNodeDescriptor(server, null);
                            t.DisplayOptions = DisplayOptions.NOT_SELECTABLE | DisplayOptions.SHOW_MASK_IMAGE;
                            tv.Add(t);
                        }
                    }
                    catch (Exception)
                    {
                        //invalid input, ignore!
                    }
                }
            }
            else if (parent.CustomData == null)
            {
                XmlDocument list = CommHelper.GetFileList(time, DatabasePluginBase.Instance.GetDefaultRoot());
                XmlNodeList nodel = list["filelist"].SelectNodes("child::directory");
                List<string> servers = new List<string>();
                foreach (XmlNode node in nodel)
                {
                    try
                    {
                        string server = Utils.serverAndDatabaseUIDToServerDN(node.Attributes["name"].Value);
                        if (server != parent.Name)
                        {
                            continue;
                        }
                        string db = Utils.serverAndDatabaseUIDToDatabase(node.Attributes["name"].Value);
                        if (!servers.Contains(db))
                        {
                            servers.Add(db);
                            TreeNodeDescriptor t = GUIHelpers.createTreeNodeDescriptor(db, node.Attributes["name"].Value);
                            t.DisplayOptions = DisplayOptions.NOT_SELECTABLE | DisplayOptions.SHOW_MASK_IMAGE;
                            tv.Add(t);
                        }
                    }
                    catch (Exception)
                    {
                        //invalid name, do not show
                    }
                }
            }
            return tv;
        }

        public List<ListViewItemDescriptor> GetRemoteFiles(DateTime time, TreeNodeDescriptor parent)
        {
            List<ListViewItemDescriptor> lv = new List<ListViewItemDescriptor>();
            return lv;
        }
        public bool RemoveFolder(TreeNodeDescriptor folder)
        {
            return true;
        }

        /// <summary>
        /// Restores each folder whose CustomData is a string, meaning a database node, at the given
        /// time using a new RestoreMananger. Other folders are skipped, and the method always
        /// returns false.
        /// </summary>
        public bool RestoreFolders(DateTime time, List<TreeNodeDescriptor> folders)
        {
            foreach (TreeNodeDescriptor folder in folders)
            {
                if (folder != null && folder.CustomData is String)
                {
                    String db = (String)folder.CustomData;
                    RestoreMananger rm = RestoreMananger.newRestoreMananger(this);
                    rm.restore(time, db);
                }
            }
            return false;
        }

        public bool RestoreFiles(DateTime time, List<ListViewItemDescriptor> files)
        {

            return false;
        }
        #endregion
    }
}
