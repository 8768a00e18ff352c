#region

using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Welmelio.Common.Presentation;

#endregion

namespace Welmelio.Common.PluginSystem {
  // A valid plugin must implement both the IPlugin and IGUIPlugin interface
  // or the IPlugin and the IMonitorPlugin interace or all three
  public interface IGUIPlugin : IPlugin, IDisposable {
    /// <summary>
    /// Raised when the plugin's displayed content changes, so the main UI can refresh.
    /// </summary>
    event PluginEventHandler PluginContentChanged;

    /// <summary>
    /// Gives the plugin the interface it must use for all calls to the main window.
    /// </summary>
    void SetMainUI(IMainUI mainUI);
    bool SaveSettings();
    List<ToolStripMenuItem> GetAddMenuItems();
    List<ToolStripMenuItem> GetToolsMenus();
    /// <summary>
    /// Returns false when the folder was not removed.
    /// </summary>
    bool RemoveFolder(TreeNodeDescriptor folder);
    void Open(ListViewItemDescriptor fd);
    List<TreeNodeDescriptor> GetLocalFolders(TreeNodeDescriptor parent);
    List<ListViewItemDescriptor> GetLocalFiles(TreeNodeDescriptor parent);
    /// <summary>
    /// The time selects which backup state is browsed; the parent is the node to list below.
    /// </summary>
    List<TreeNodeDescriptor> GetRemoteFolders(DateTime time, TreeNodeDescriptor parent);
    List<ListViewItemDescriptor> GetRemoteFiles(DateTime time, TreeNodeDescriptor parent);
    /// <summary>
    /// Restores the given folders as they were at the given time; returns false on failure.
    /// </summary>
    bool RestoreFolders(DateTime time, List<TreeNodeDescriptor> folders);
    bool RestoreFiles(DateTime time, List<ListViewItemDescriptor> files);
  }

  // This is the event variable that will be used to communicate changes
  // in the status of the plugin
  public delegate void PluginEventHandler(object sender, PluginEventArgs e);
}
