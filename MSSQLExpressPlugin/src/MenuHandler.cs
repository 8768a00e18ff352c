/*
 * Builds the plugin's WinForms menus: a Tools item that opens the configuration form and two
 * single-item context menus for a database node. One menu calls setBackupDataBase with true, the
 * other with false. A node drawn bold gets the true menu. A click reads the TreeNodeDescriptor
 * from the tree the menu opened on, updates the flag on the node's CustomDataWrapper, saves
 * settings through the DatabaseGUIHandler and restarts the application.
 */
using System;
using System.Windows.Forms;
using System.Xml;
using MSSQLExpressPlugin.Dialogs;
using Welmelio.Common.LogSystem;
using Welmelio.Common.Presentation;
using Welmelio.Common.Settings;

namespace MSSQLExpressPlugin
{
    class MenuHandler
    {
        /// <summary>
        /// Each value is stored in an item's Tag so that shared click handlers can tell items
        /// apart; NONE stands for a sender that carries no action.
        /// </summary>
        private enum MenuActions { RemoveFullDatabase, AddFullDatabase, Settings, NONE }
        private DatabaseGUIHandler dbp;
        private ToolStripMenuItem toolsMenu = new ToolStripMenuItem();

        private ContextMenuStrip localRootFolderMenu = new ContextMenuStrip();

        private ContextMenuStrip localDatabaseContexMenuAdd = new ContextMenuStrip();
        private ContextMenuStrip localDatabaseContexMenuRemove = new ContextMenuStrip();

        /// <summary>
        /// Both context menus use the same click handler and are told apart by Tag. The Tools item
        /// is tagged Settings and routed to callbackGUIMenus.
        /// </summary>
        public MenuHandler(DatabaseGUIHandler dbp)
        {
            this.dbp = dbp;

            this.addMenu(localDatabaseContexMenuAdd, new EventHandler(this.callbackLocalDatabaseContexMenu), MenuActions.AddFullDatabase, "Inkludera hela databasen");
            this.addMenu(localDatabaseContexMenuRemove, new EventHandler(this.callbackLocalDatabaseContexMenu), MenuActions.RemoveFullDatabase, "Inkludera INTE hela databasen");

            this.toolsMenu.Click += new EventHandler(callbackGUIMenus);
            this.toolsMenu.Tag = MenuActions.Settings;
            this.toolsMenu.Text = "SQL Server Express";
        }

        public ContextMenuStrip getLocalRootFolderMenu()
        {
            return localRootFolderMenu;
        }

        /// <summary>
        /// A bold node gets the menu that sets the flag to true, and any other node gets the menu
        /// that sets it to false.
        /// </summary>
        public ContextMenuStrip getLocalDatabaseContexMenu(TreeNodeDescriptor tnd)
        {
            if ((tnd.DisplayOptions & DisplayOptions.BOLD) == DisplayOptions.BOLD)
            {
                return localDatabaseContexMenuAdd;
            }
            else
            {
                return localDatabaseContexMenuRemove;
            }

        }

        private void addMenu(ContextMenuStrip parent, EventHandler callback, MenuActions action, string text)
        {
            ToolStripMenuItem newMenu = new ToolStripMenuItem(text);
            newMenu.Tag = action;
            newMenu.Click += new EventHandler(callback);
            parent.Items.Add(newMenu);
        }

        /// <summary>
        /// Once set to true, this stays true for the lifetime of this handler.
        /// </summary>
        bool IsActionDone = false;

        private void callbackLocalDatabaseContexMenu(object sender, EventArgs e)
        {
            try
            {
                TreeNodeDescriptor tnd = null;
                MenuActions menuAction = MenuActions.NONE;

                if (sender is ToolStripMenuItem)
                {
                    ToolStripMenuItem menu = (ToolStripMenuItem)sender;
                    // The casts require SourceControl to be a TreeView whose Tag is a TreeNode
                    // whose Tag is the descriptor. A break in that chain throws
                    // InvalidCastException, which the catch below logs.
                    tnd = (TreeNodeDescriptor)((TreeNode)((TreeView)((ContextMenuStrip)menu.Owner).SourceControl).Tag).Tag;
                    if (menu.Tag is MenuActions) menuAction = (MenuActions)menu.Tag;
                }

                if (tnd == null || menuAction == MenuActions.NONE) { return; }

                if (!(tnd.CustomData is CustomDataWrapper)) { return; }

                CustomDataWrapper cdw = (CustomDataWrapper)tnd.CustomData;
                if (menuAction == MenuActions.RemoveFullDatabase)
                {
                    cdw.instance.setBackupDataBase(cdw.database, false);
                    IsActionDone = true;
                }
                if (menuAction == MenuActions.AddFullDatabase)
                {
                    cdw.instance.setBackupDataBase(cdw.database, true);
                    IsActionDone = true;
                }
                // Saved before the restart so the changed flag is kept.
                dbp.getSettings().save();

                //Restart the client
                if(IsActionDone)
                    Application.Restart();

            }
            catch (Exception ex)
            {
                Log.Instance.WriteLine(LogLevel.FATAL, ex.Message);
            }
        }

        public event Action<string> OnContextMenuDataChanged;
       
        private void callbackLocalRootFolderMenu(object sender, EventArgs e)
        {
            TreeNodeDescriptor tnd = null;
            MenuActions menuAction = MenuActions.NONE;
            if (sender is ToolStripMenuItem)
            {
                ToolStripMenuItem menu = (ToolStripMenuItem)sender;
                tnd = (TreeNodeDescriptor)((TreeNode)((TreeView)((ContextMenuStrip)menu.Owner).SourceControl).Tag).Tag;
                if (menu.Tag is MenuActions) menuAction = (MenuActions)menu.Tag;
            }

            if (tnd == null) { return; }
        }

        /// <summary>
        /// Only an item tagged Settings opens the configuration form, which receives the same
        /// DatabaseGUIHandler.
        /// </summary>
        private void callbackGUIMenus(object sender, EventArgs e)
        {
            MenuActions menuAction = MenuActions.NONE;
            if (sender is ToolStripMenuItem)
            {
                ToolStripMenuItem menu = (ToolStripMenuItem)sender;
                if (menu.Tag is MenuActions) menuAction = (MenuActions)menu.Tag;
            }

            if (menuAction == MenuActions.Settings)
            {
                dbp.GetMainUI().ShowForm(new MSSQLExpressPlugin.Dialogs.Configuration(dbp));
            }
        }

        /// <summary>
        /// Returns a new list on each call, but it always holds the same single Tools item.
        /// </summary>
        internal System.Collections.Generic.List<ToolStripMenuItem> GetToolsMenu()
        {
            System.Collections.Generic.List<ToolStripMenuItem> toolsmenu = new System.Collections.Generic.List<ToolStripMenuItem>();
            toolsmenu.Add(toolsMenu);

            return toolsmenu;
        }

        /// <summary>
        /// Sets the text of the first SQLPluginContextChanged element anywhere in MainSettings.xml
        /// to "true" and saves the file. If no such element exists, the file is not rewritten.
        /// Load, parse and save errors are logged at FATAL.
        /// </summary>
        private void SQLPluginContextChanged()
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(SettingsManager.DataPath + "MainSettings.xml");

                XmlNode node = doc.SelectSingleNode("//SQLPluginContextChanged");
                if (node != null){ 
                    node.InnerText = "true";
                    doc.Save(SettingsManager.DataPath + "MainSettings.xml");
		}
            }
            catch (Exception ex) { Log.Instance.WriteLine(LogLevel.FATAL, ex.Message); }
        }
    }
}
