/*
 * Runs the main backup browser window. On load it hooks the worker's completion events and starts
 * the worker; once the window is shown it loads the GUI plug-ins and asks the worker for each
 * plug-in's top folders. Each request carries a context object: the generation number for top
 * folders, the tree node for child folders and files, and the plug-in Guid for sizes. Every
 * completion handler moves to the UI thread through RunOnUI and uses that context to drop answers
 * that no longer match the tree or the selected node. Button states come from serverView,
 * restoreTime and the selected node, and a 5000 ms timer polls the backup monitor for the status
 * strip.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using Welmelio.Common.Communication;
using Welmelio.Common.IPC.MonitorInformation;
using Welmelio.Common.LogSystem;
using Welmelio.Common.PluginSystem;
using Welmelio.Common.Presentation;
using Welmelio.UserInterface.Dialogs;
using Welmelio.Workers;

namespace Welmelio.UserInterface
{
	/// <summary>
	/// The main window: the plug-ins' folders and files on this machine (local view) or in the
	/// backup at a chosen time (server view). Every plug-in listing, removal and restore runs on
	/// the MainUIWorker thread; its answers are moved to the UI thread here.
	/// </summary>
	public partial class MainUI : Form, IMainUI
	{
		/// <summary>
		/// Name given to the placeholder child once its folders have been requested, so a second
		/// expand before the answer arrives sends no second request.
		/// </summary>
		private const string LoadingNodeName = "loading";

		/// <summary>
		/// Created in the constructor, started in OnLoad and stopped in Shutdown; each Begin call's
		/// last argument comes back as e.Context in the completion handlers below.
		/// </summary>
		private MainUIWorker worker;
		/// <summary>
		/// Plug-ins whose setup in LoadPlugins finished, in load order; the views, the time bounds
		/// and saving all walk this list. An exception ends the loading loop, so the failing
		/// plug-in and every one after it are missing.
		/// </summary>
		private List<Guid> pluginGuids = new List<Guid>();
		/// <summary>
		/// Last reported size per plug-in Guid; a new report for the same plug-in replaces its
		/// value, and the status bar shows the sum.
		/// </summary>
		private Dictionary<Guid, long> backupSizes = new Dictionary<Guid, long>();
		/// <summary>
		/// False lists folders on this machine, true lists the backup at restoreTime; it is changed
		/// only in SetServerView.
		/// </summary>
		private bool serverView = false;
		/// <summary>
		/// Set once by Shutdown on the UI thread; repeated Shutdown calls then return at once, and
		/// plug-in content changes no longer refresh the view.
		/// </summary>
		private bool shutDown = false;
		/// <summary>
		/// Counts the reloads of the tree, so answers for an earlier tree are dropped.
		/// </summary>
		private int generation = 0;
		/// <summary>
		/// Picker value captured at the last RefreshView; expansions, file listings and restores
		/// all use it, so moving the picker without pressing showTimeButton does not mix points in
		/// time within one tree.
		/// </summary>
		private DateTime restoreTime = DateTime.Now;

		/// <summary>
		/// Kept light: Program builds the window before the single-instance check, so plug-ins are
		/// loaded and the worker started only when the window loads.
		/// </summary>
		public MainUI()
		{
			InitializeComponent();
			this.worker = new MainUIWorker();
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);

			// Handlers are hooked before Start, so the worker never runs without them; local and
			// remote listings share one handler because only their source differs.
			this.worker.WorkerBusy += worker_WorkerBusy;
			this.worker.RemoveFolderCompleted += worker_RemoveFolderCompleted;
			this.worker.GetLocalFoldersCompleted += worker_FoldersCompleted;
			this.worker.GetRemoteFoldersCompleted += worker_FoldersCompleted;
			this.worker.GetLocalFilesCompleted += worker_FilesCompleted;
			this.worker.GetRemoteFilesCompleted += worker_FilesCompleted;
			this.worker.GetLocalFolderSizeCompleted += worker_GetLocalFolderSizeCompleted;
			this.worker.RestoreFolderCompleted += worker_RestoreCompleted;
			this.worker.RestoreFileCompleted += worker_RestoreCompleted;
			this.worker.Start();

			// Fills the status bar at once instead of waiting for the first timer tick.
			this.UpdateMonitorStatus();
			this.monitorTimer.Start();
		}

		protected override void OnShown(EventArgs e)
		{
			base.OnShown(e);
			// Plug-ins load after the window is visible, so the wait cursor and any warning box
			// appear over a window that is on screen.
			this.LoadPlugins();
		}

		protected override void OnFormClosed(FormClosedEventArgs e)
		{
			// Shutdown's flag turns this call into a no-op when Shutdown itself caused the close.
			this.Shutdown();
			base.OnFormClosed(e);
		}

		#region IMainUI

		/// <summary>
		/// Stops the worker and closes the window; safe to call more than once and on a window that
		/// was never shown.
		/// </summary>
		public void Shutdown()
		{
			// Calls from other threads are queued to the UI thread and return at once, so the
			// caller never waits for the worker to stop.
			if (this.InvokeRequired)
			{
				this.BeginInvoke(new MethodInvoker(this.Shutdown));
				return;
			}

			// Close raises OnFormClosed, which calls Shutdown again; this check ends that second
			// call.
			if (this.shutDown)
			{
				return;
			}

			this.shutDown = true;
			this.monitorTimer.Stop();
			this.worker.Stop();

			// A window that was never shown has nothing to close.
			if (this.Visible)
			{
				this.Close();
			}
		}

		public DialogResult ShowMessageBox(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
		{
			if (this.InvokeRequired)
			{
				// Invoke, unlike the BeginInvoke in Shutdown, blocks the calling thread until the
				// user answers, so the result can reach a plug-in or worker thread.
				return (DialogResult)this.Invoke(new ShowMessageBoxDelegate(this.ShowMessageBox), text, caption, buttons, icon);
			}

			return MessageBox.Show(this, text, caption, buttons, icon);
		}

		/// <summary>
		/// Uses the same blocking marshal as ShowMessageBox; the dialog is shown modally with this
		/// window as its owner, and disposing it stays with the caller.
		/// </summary>
		public DialogResult ShowForm(Form dialog)
		{
			if (this.InvokeRequired)
			{
				return (DialogResult)this.Invoke(new ShowFormDelegate(this.ShowForm), dialog);
			}

			return dialog.ShowDialog(this);
		}

		public DialogResult ShowDialog(CommonDialog dialog)
		{
			if (this.InvokeRequired)
			{
				return (DialogResult)this.Invoke(new ShowDialogDelegate(this.ShowDialog), dialog);
			}

			return dialog.ShowDialog(this);
		}

		#endregion

		#region Plug-ins and views

		private void LoadPlugins()
		{
			this.Cursor = Cursors.WaitCursor;

			try
			{
				// Each reloaded plug-in gets this window as its IMainUI and adds its own items to
				// the Add and Tools drop-downs.
				PluginManager.ReloadGUIPlugins();

				foreach (Guid guid in PluginManager.GetGUIPluginGuids())
				{
					IGUIPlugin plugin = PluginManager.GetGUIPlugin(guid);
					plugin.SetMainUI(this);
					// A content change from a plug-in refreshes the local view through
					// plugin_PluginContentChanged.
					plugin.PluginContentChanged += plugin_PluginContentChanged;

					foreach (ToolStripMenuItem item in plugin.GetAddMenuItems())
					{
						this.addFolderButton.DropDownItems.Add(item);
					}

					foreach (ToolStripMenuItem item in plugin.GetToolsMenus())
					{
						this.toolsButton.DropDownItems.Add(item);
					}

					// Added last, so a plug-in whose setup throws is never listed.
					this.pluginGuids.Add(guid);
				}
			}
			catch (Exception ex)
			{
				Log.Instance.WriteLine(LogLevel.Warning, "Kunde inte ladda moduler: " + ex.Message);
			}
			finally
			{
				this.Cursor = Cursors.Default;
			}

			// Also reached after a load failure; with no plug-ins, RefreshView still clears the
			// tree and resets the buttons.
			if (this.pluginGuids.Count == 0)
			{
				this.ShowMessageBox("Inga moduler kunde laddas. Kontrollera licens och anslutning under Verktyg, Inställningar.",
					"Welmelio", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}

			this.RefreshView();
		}

		/// <summary>
		/// The server view and the search ask the user's home server, which is identified once.
		/// </summary>
		private bool FindHomeServer()
		{
			// A non-empty HomeUrl skips the lookup; otherwise GetHomeServer runs on the UI thread
			// under a wait cursor.
			if (Communicator.HomeUrl != string.Empty)
			{
				return true;
			}

			this.Cursor = Cursors.WaitCursor;

			try
			{
				Communicator.GetHomeServer();
				return true;
			}
			catch (Exception ex)
			{
				// The error is shown here, so callers only check the result.
				ShowError("Servern kunde inte nås", ex);
				return false;
			}
			finally
			{
				this.Cursor = Cursors.Default;
			}
		}

		/// <summary>
		/// Bounds the restore point by every plug-in's limits and by the end of today, and sets it
		/// to now.
		/// </summary>
		private void SetTimeBounds()
		{
			// Starts from the widest range the picker allows, up to the end of today, and narrows
			// it to the tightest limits of all plug-ins: if one plug-in allows times from day A
			// and another from a later day B, min becomes B.
			DateTime min = DateTimePicker.MinimumDateTime;
			// Midnight today plus one day minus one tick is the last tick of today, so any time
			// today can be chosen.
			DateTime max = DateTime.Now.Date.AddDays(1).AddTicks(-1);

			foreach (Guid guid in this.pluginGuids)
			{
				IGUIPlugin plugin = PluginManager.GetGUIPlugin(guid);

				if (plugin.DateTimeMinLimit > min)
				{
					min = plugin.DateTimeMinLimit;
				}

				if (plugin.DateTimeMaxLimit < max)
				{
					max = plugin.DateTimeMaxLimit;
				}
			}

			// When the plug-in ranges do not overlap, min lies after max and the picker keeps its
			// earlier bounds and value.
			if (min <= max)
			{
				// MinDate is reset to its lowest value first, because setting a MaxDate below the
				// current MinDate throws; the real MinDate is set only after the new MaxDate.
				this.timePicker.MinDate = DateTimePicker.MinimumDateTime;
				this.timePicker.MaxDate = max;
				this.timePicker.MinDate = min;
				DateTime now = DateTime.Now;
				// Clamps now into the range; if max is earlier than now, the picker starts at max.
				this.timePicker.Value = (now < min) ? min : ((now > max) ? max : now);
			}
		}

		/// <summary>
		/// Reloads the plug-ins' top folders for the current view; in the local view it also asks
		/// for the backup size.
		/// </summary>
		private void RefreshView()
		{
			// Incremented before the new requests go out, so worker_FoldersCompleted drops
			// top-folder answers from any earlier refresh.
			this.generation++;
			// The restore point is read from the picker only here, which fixes it for the whole
			// new tree.
			this.restoreTime = this.timePicker.Value;
			this.folderTree.Nodes.Clear();
			this.fileList.Items.Clear();

			try
			{
				foreach (Guid guid in this.pluginGuids)
				{
					if (this.serverView)
					{
						// A null descriptor asks for the plug-in's top folders; the int context
						// marks the answer as top-level and names its generation.
						this.worker.BeginGetRemoteFolders(guid, this.restoreTime, null, this.generation);
					}
					else
					{
						this.worker.BeginGetLocalFolders(guid, null, this.generation);
						// The Guid is also the context, so the size answer can be stored per
						// plug-in in backupSizes.
						this.worker.BeginGetLocalFolderSize(guid, guid);
					}
				}
			}
			catch (PluginNotFoundException ex)
			{
				// A plug-in missing from PluginManager ends the loop, so the plug-ins after it get
				// no request in this refresh.
				Log.Instance.WriteLine(LogLevel.Warning, "Modulen finns inte längre: " + ex.Message);
			}

			this.UpdateButtons();
		}

		private void SetServerView(bool server)
		{
			if (server)
			{
				// If the home server cannot be reached, the view stays as it was and nothing is
				// reloaded.
				if (!FindHomeServer())
				{
					return;
				}

				// Bounds are set before RefreshView reads timePicker.Value as the restore point.
				this.SetTimeBounds();
			}

			this.serverView = server;
			this.RefreshView();
		}

		private void UpdateButtons()
		{
			TreeNode node = this.folderTree.SelectedNode;
			TreeNodeDescriptor descriptor = (node != null) ? node.Tag as TreeNodeDescriptor : null;
			// Top nodes group a plug-in's folders; they are neither removed nor restored.
			bool subFolder = (descriptor != null && node.Parent != null);

			this.localViewButton.Checked = !this.serverView;
			this.serverViewButton.Checked = this.serverView;
			this.timePanel.Visible = this.serverView;
			this.addFolderButton.Enabled = !this.serverView;
			// Removal needs the local view, a folder below a top node, a folder that is not
			// remotely managed, and the CanDelete option; descriptor is non-null whenever
			// subFolder is true, so the && order keeps its members from being read on null.
			this.removeFolderButton.Enabled = !this.serverView && subFolder && !descriptor.remotelyManaged &&
				(descriptor.DisplayOptions & DisplayOptions.CanDelete) == DisplayOptions.CanDelete;
			this.fetchFolderButton.Enabled = this.serverView && subFolder;
			// Files can be fetched only in the server view and only while at least one file is
			// selected.
			this.fetchFileButton.Enabled = this.serverView && this.fileList.SelectedItems.Count > 0;
		}

		private TreeNode CreateNode(TreeNodeDescriptor descriptor)
		{
			TreeNode node = new TreeNode(descriptor.Name);
			node.Tag = descriptor;
			node.ImageKey = AddImage(this.treeImages, descriptor.ClosedIconKey, descriptor.ClosedIcon);
			// Without an open icon, a selected node falls back to the closed icon.
			node.SelectedImageKey = AddImage(this.treeImages, descriptor.OpenIconKey, descriptor.OpenIcon) ?? node.ImageKey;
			node.ForeColor = OptionColor(descriptor.DisplayOptions);

			if ((descriptor.DisplayOptions & DisplayOptions.BOLD) == DisplayOptions.BOLD)
			{
				node.NodeFont = new Font(this.folderTree.Font, FontStyle.Bold);
			}

			// Server folders do not tell whether they hold sub-folders, so all of them can be
			// opened.
			if (this.serverView || (descriptor.DisplayOptions & (DisplayOptions.LazyExpand | DisplayOptions.CanExpand)) != DisplayOptions.None)
			{
				// The placeholder makes the node expandable; its null Tag and empty Name tell
				// folderTree_BeforeExpand that the real children have not yet been requested.
				node.Nodes.Add(new TreeNode("Laddar..."));
			}

			return node;
		}

		private ListViewItem CreateItem(ListViewItemDescriptor descriptor)
		{
			ListViewItem item = new ListViewItem(descriptor.Name);
			item.Tag = descriptor;
			// The same key is registered in both lists, so the item's ImageKey finds an icon in
			// the small list and in the large one.
			item.ImageKey = AddImage(this.smallFileImages, descriptor.IconKey, descriptor.SmallIcon);
			AddImage(this.largeFileImages, descriptor.IconKey, descriptor.BigIcon);
			item.ForeColor = OptionColor(descriptor.DisplayOptions);

			if ((descriptor.DisplayOptions & DisplayOptions.BOLD) == DisplayOptions.BOLD)
			{
				item.Font = new Font(this.fileList.Font, FontStyle.Bold);
			}

			item.SubItems.Add(FormatSize(descriptor.Size));
			// A time whose year is 1, as DateTime's default value has, shows as an empty cell
			// instead of a date.
			item.SubItems.Add(descriptor.LastWriteTimeUtc.Year > 1 ? descriptor.LastWriteTimeUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm") : "");

			return item;
		}

		private static string AddImage(ImageList list, string key, Icon icon)
		{
			// An icon is stored once per key, so later items with the same key reuse the first
			// icon even if their own differs; the key is returned even when no image was added.
			if (key != null && icon != null && !list.Images.ContainsKey(key))
			{
				list.Images.Add(key, icon);
			}

			return key;
		}

		private static Color OptionColor(DisplayOptions options)
		{
			// Missing or denied takes precedence over expired, so an item flagged with both is
			// shown in red.
			if ((options & (DisplayOptions.Missing | DisplayOptions.Denied)) != DisplayOptions.None)
			{
				return Color.Red;
			}

			if ((options & DisplayOptions.Expired) == DisplayOptions.Expired)
			{
				return Color.Gray;
			}

			return SystemColors.WindowText;
		}

		/// <summary>
		/// Units step by 1024 and show one decimal in the current culture's format. For example,
		/// 1023 gives "1023 byte", and 1536 is below 1024 * 1024, so it gives 1536 / 1024.0 = 1.5,
		/// shown as "1.5 kB".
		/// </summary>
		internal static string FormatSize(long size)
		{
			if (size < 1024)
			{
				return size + " byte";
			}

			if (size < 1024 * 1024)
			{
				return (size / 1024.0).ToString("0.0") + " kB";
			}

			if (size < 1024L * 1024 * 1024)
			{
				return (size / (1024.0 * 1024)).ToString("0.0") + " MB";
			}

			return (size / (1024.0 * 1024 * 1024)).ToString("0.0") + " GB";
		}

		/// <summary>
		/// A node is still shown when its top node is in the tree; answers for removed nodes are
		/// dropped.
		/// </summary>
		private bool IsShown(TreeNode node)
		{
			// Climbs to the top node; after RefreshView clears the tree, the top node of an old
			// node is no longer in folderTree.Nodes.
			while (node.Parent != null)
			{
				node = node.Parent;
			}

			return this.folderTree.Nodes.Contains(node);
		}

		/// <summary>
		/// Runs an action later on the UI thread; does nothing once the window is gone.
		/// </summary>
		private void RunOnUI(MethodInvoker action)
		{
			try
			{
				// BeginInvoke needs a live handle; if the window goes away between the check and
				// the call, the InvalidOperationException is swallowed and the action is dropped.
				if (!this.IsDisposed && this.IsHandleCreated)
				{
					this.BeginInvoke(action);
				}
			}
			catch (InvalidOperationException)
			{
			}
		}

		private void ShowError(string text, Exception ex)
		{
			Log.Instance.WriteLine(LogLevel.Warning, text + ": " + ex.Message);
			this.ShowMessageBox(text + ":" + Environment.NewLine + ex.Message, "Welmelio", MessageBoxButtons.OK, MessageBoxIcon.Error);
		}

		#endregion

		#region Worker events (raised off the UI thread)

		private void worker_WorkerBusy(object sender, WorkerBusyEventArgs e)
		{
			// The label is cleared when the worker reports it is idle.
			RunOnUI(delegate { this.busyLabel.Text = e.Busy ? "Arbetar..." : ""; });
		}

		private void worker_FoldersCompleted(object sender, WorkerTreeNodeDescriptorEventArgs e)
		{
			RunOnUI(delegate
			{
				TreeNodeCollection target;
				// The context tells the two kinds of answer apart: a TreeNode means the children
				// of that node, and anything else must be the generation number of a top-level
				// request.
				TreeNode parent = e.Context as TreeNode;

				if (parent != null)
				{
					if (!IsShown(parent))
					{
						return;
					}

					// The placeholder is removed even when the load failed, so after an error the
					// node has no children.
					parent.Nodes.Clear();
					target = parent.Nodes;
				}
				else
				{
					// An answer from an earlier RefreshView has an older generation and is
					// dropped, as is a context that is not an int at all.
					if (!(e.Context is int) || (int)e.Context != this.generation)
					{
						return;
					}

					target = this.folderTree.Nodes;
				}

				if (e.Exception != null)
				{
					ShowError("Katalogerna kunde inte hämtas", e.Exception);
					return;
				}

				if (e.DescriptorList != null)
				{
					foreach (TreeNodeDescriptor descriptor in e.DescriptorList)
					{
						TreeNode node = CreateNode(descriptor);
						target.Add(node);

						// The plug-ins' top nodes are opened at once.
						if (parent == null)
						{
							// Expanding a top node raises BeforeExpand, which requests its
							// children when the node holds a placeholder.
							node.Expand();
						}
					}
				}
			});
		}

		private void worker_FilesCompleted(object sender, WorkerListViewItemDescriptorEventArgs e)
		{
			RunOnUI(delegate
			{
				// Compares by reference with the node the request was made for; if the user has
				// selected another folder meanwhile, the listing is dropped.
				if (e.Context != this.folderTree.SelectedNode)
				{
					return;
				}

				this.fileList.Items.Clear();

				if (e.Exception != null)
				{
					ShowError("Filerna kunde inte hämtas", e.Exception);
					return;
				}

				if (e.DescriptorList != null)
				{
					this.fileList.BeginUpdate();

					foreach (ListViewItemDescriptor descriptor in e.DescriptorList)
					{
						this.fileList.Items.Add(CreateItem(descriptor));
					}

					this.fileList.EndUpdate();
				}

				UpdateButtons();
			});
		}

		private void worker_GetLocalFolderSizeCompleted(object sender, WorkerSizeEventArgs e)
		{
			RunOnUI(delegate
			{
				if (e.Exception != null)
				{
					Log.Instance.WriteLine(LogLevel.Warning, "Backupstorleken kunde inte beräknas: " + e.Exception.Message);
					return;
				}

				// The context is the plug-in Guid set in RefreshView. For example, sizes of 300
				// and 900 bytes from two plug-ins sum to 1200, shown as "1.2 kB".
				this.backupSizes[(Guid)e.Context] = e.Size;
				long total = 0;

				foreach (long size in this.backupSizes.Values)
				{
					total += size;
				}

				this.sizeLabel.Text = "Backupstorlek: " + FormatSize(total);
			});
		}

		private void worker_RemoveFolderCompleted(object sender, WorkerSuccessEventArgs e)
		{
			RunOnUI(delegate
			{
				// Only failures are reported; this handler leaves the tree unchanged.
				if (e.Exception != null)
				{
					ShowError("Katalogen kunde inte tas bort", e.Exception);
				}
			});
		}

		private void worker_RestoreCompleted(object sender, WorkerSuccessEventArgs e)
		{
			RunOnUI(delegate
			{
				if (e.Exception != null)
				{
					ShowError("Återställningen misslyckades", e.Exception);
				}
				else if (e.Success)
				{
					// Written to the monitor label, so the next timer tick overwrites it within
					// 5000 ms.
					this.monitorStatusLabel.Text = "Återställningen är klar";
				}
			});
		}

		private void plugin_PluginContentChanged(object sender, PluginEventArgs e)
		{
			RunOnUI(delegate
			{
				// Ignored in the server view, whose tree shows the backup, and after shutdown.
				if (!this.serverView && !this.shutDown)
				{
					RefreshView();
				}
			});
		}

		#endregion

		#region Monitor status

		private void monitorTimer_Tick(object sender, EventArgs e)
		{
			UpdateMonitorStatus();
		}

		private void UpdateMonitorStatus()
		{
			MonitorInformation? info = null;

			try
			{
				// Any exception from the monitor query is swallowed and treated as no answer,
				// which shows the unknown state.
				info = MonitorStatus.Instance.GetMonitorInformation();
			}
			catch (Exception)
			{
			}

			if (!info.HasValue)
			{
				this.monitorStatusLabel.Image = Properties.Resources.status_stopped;
				this.monitorStatusLabel.Text = "Backuptjänstens status är okänd";
			}
			else if (!info.Value.serviceRunning)
			{
				this.monitorStatusLabel.Image = Properties.Resources.status_stopped;
				this.monitorStatusLabel.Text = "Backuptjänsten är stoppad";
			}
			else if (info.Value.serviceBusy)
			{
				this.monitorStatusLabel.Image = Properties.Resources.status_busy;
				this.monitorStatusLabel.Text = "Backup pågår " + info.Value.description;
			}
			else
			{
				this.monitorStatusLabel.Image = Properties.Resources.status_idle;
				// Zero ticks means no backup time was reported, so that part of the text is left
				// out.
				this.monitorStatusLabel.Text = "Backuptjänsten är redo" +
					(info.Value.lastSynch.Ticks != 0 ? ", senaste backup " + info.Value.lastSynch.ToString("yyyy-MM-dd HH:mm") : "");
			}
		}

		#endregion

		#region UI events

		private void localViewButton_Click(object sender, EventArgs e)
		{
			SetServerView(false);
		}

		private void serverViewButton_Click(object sender, EventArgs e)
		{
			SetServerView(true);
		}

		private void refreshButton_Click(object sender, EventArgs e)
		{
			RefreshView();
		}

		private void folderTree_BeforeExpand(object sender, TreeViewCancelEventArgs e)
		{
			// Only a node whose single child is the untouched placeholder (no Tag, not yet named
			// loading) starts a request. The name is set before the request, so expanding again
			// before the answer arrives sends nothing; nodes already filled have children with
			// descriptors and are skipped.
			TreeNodeDescriptor descriptor = e.Node.Tag as TreeNodeDescriptor;

			// The placeholder child is replaced by the real folders when they arrive.
			if (descriptor != null && e.Node.Nodes.Count == 1 && e.Node.Nodes[0].Tag == null && e.Node.Nodes[0].Name != LoadingNodeName)
			{
				e.Node.Nodes[0].Name = LoadingNodeName;

				if (this.serverView)
				{
					// The node itself is the context, so worker_FoldersCompleted fills this node,
					// or drops the answer if the tree was reloaded in the meantime.
					this.worker.BeginGetRemoteFolders(descriptor.HandlerGuid, this.restoreTime, descriptor, e.Node);
				}
				else
				{
					this.worker.BeginGetLocalFolders(descriptor.HandlerGuid, descriptor, e.Node);
				}
			}
		}

		private void folderTree_AfterSelect(object sender, TreeViewEventArgs e)
		{
			// The plug-ins' context menus find the clicked node in the tree's Tag.
			this.folderTree.Tag = e.Node;
			// Cleared at once, so the previous folder's files never show under the new selection
			// while the request runs.
			this.fileList.Items.Clear();
			TreeNodeDescriptor descriptor = e.Node.Tag as TreeNodeDescriptor;

			// Top nodes list no files; only folders below them are asked for.
			if (descriptor != null && e.Node.Parent != null)
			{
				if (this.serverView)
				{
					this.worker.BeginGetRemoteFiles(descriptor.HandlerGuid, this.restoreTime, descriptor, e.Node);
				}
				else
				{
					this.worker.BeginGetLocalFiles(descriptor.HandlerGuid, descriptor, e.Node);
				}
			}

			UpdateButtons();
		}

		/// <summary>
		/// A right click selects the node and sets its plug-in menu as the tree's context menu, so
		/// the menu finds the tree in SourceControl and the node in the tree's Tag.
		/// </summary>
		private void folderTree_MouseDown(object sender, MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Right)
			{
				TreeNode node = this.folderTree.GetNodeAt(e.X, e.Y);
				TreeNodeDescriptor descriptor = (node != null) ? node.Tag as TreeNodeDescriptor : null;

				if (node != null)
				{
					this.folderTree.SelectedNode = node;
					this.folderTree.Tag = node;
				}

				// A click on empty space, or on a node without a descriptor, clears the menu, so
				// no earlier plug-in menu opens.
				this.folderTree.ContextMenuStrip = (descriptor != null) ? descriptor.ContextMenu : null;
			}
		}

		private void fileList_MouseDown(object sender, MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Right)
			{
				ListViewItem item = this.fileList.GetItemAt(e.X, e.Y);

				// A right-click on an item outside the selection selects that item alone, so the
				// menu acts on the item clicked.
				if (item != null && !item.Selected)
				{
					this.fileList.SelectedItems.Clear();
					item.Selected = true;
				}

				// The cast holds for items built by CreateItem, whose Tag is always a
				// ListViewItemDescriptor; a click on empty space clears the menu.
				this.fileList.ContextMenuStrip = (item != null) ? ((ListViewItemDescriptor)item.Tag).ContextMenu : null;
			}
		}

		private void fileList_DoubleClick(object sender, EventArgs e)
		{
			// Opening is passed to the owning plug-in and works only in the local view; with
			// several items selected, only the first is opened.
			if (!this.serverView && this.fileList.SelectedItems.Count > 0)
			{
				ListViewItemDescriptor descriptor = (ListViewItemDescriptor)this.fileList.SelectedItems[0].Tag;
				PluginManager.GetGUIPlugin(descriptor.HandlerGuid).Open(descriptor);
			}
		}

		private void fileList_SelectedIndexChanged(object sender, EventArgs e)
		{
			UpdateButtons();
		}

		private void removeFolderButton_Click(object sender, EventArgs e)
		{
			TreeNode node = this.folderTree.SelectedNode;

			if (node != null && node.Tag is TreeNodeDescriptor)
			{
				TreeNodeDescriptor descriptor = (TreeNodeDescriptor)node.Tag;
				this.worker.BeginRemoveFolder(descriptor.HandlerGuid, descriptor, node);
			}
		}

		private void fetchFolderButton_Click(object sender, EventArgs e)
		{
			TreeNode node = this.folderTree.SelectedNode;

			if (node != null && node.Tag is TreeNodeDescriptor)
			{
				TreeNodeDescriptor descriptor = (TreeNodeDescriptor)node.Tag;
				List<TreeNodeDescriptor> folders = new List<TreeNodeDescriptor>();
				folders.Add(descriptor);
				// Restores at restoreTime from the last refresh, not at the picker's current
				// value.
				this.worker.BeginRestoreFolder(descriptor.HandlerGuid, this.restoreTime, folders, node);
			}
		}

		private void fetchFileButton_Click(object sender, EventArgs e)
		{
			List<ListViewItemDescriptor> files = new List<ListViewItemDescriptor>();

			foreach (ListViewItem item in this.fileList.SelectedItems)
			{
				files.Add((ListViewItemDescriptor)item.Tag);
			}

			// The listed files all come from the plug-in of the chosen folder.
			if (files.Count > 0)
			{
				// The context is null because the restore handler does not read it.
				this.worker.BeginRestoreFile(files[0].HandlerGuid, this.restoreTime, files, null);
			}
		}

		private void saveSettingsButton_Click(object sender, EventArgs e)
		{
			bool saved = true;

			foreach (Guid guid in this.pluginGuids)
			{
				// &= does not short-circuit, so every plug-in saves even after one has failed, and
				// any single false makes the result false.
				saved &= PluginManager.GetGUIPlugin(guid).SaveSettings();
			}

			if (saved)
			{
				this.ShowMessageBox("Inställningarna har sparats.", "Welmelio", MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
			else
			{
				this.ShowMessageBox("Alla inställningar kunde inte sparas.", "Welmelio", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}
		}

		private void searchButton_Click(object sender, EventArgs e)
		{
			// Search is refused until the home server is known; FindHomeServer has already shown
			// the error.
			if (!FindHomeServer())
			{
				return;
			}

			// using disposes the modal form once it closes.
			using (SearchForm form = new SearchForm())
			{
				form.ShowDialog(this);
			}
		}

		private void synchLogButton_Click(object sender, EventArgs e)
		{
			using (SynchLogDialog dialog = new SynchLogDialog(false))
			{
				dialog.ShowDialog(this);
			}
		}

		private void settingsMenuItem_Click(object sender, EventArgs e)
		{
			using (SettingsDialog dialog = new SettingsDialog(SettingsDialogType.Normal, SettingsDialogTab.License))
			{
				dialog.ShowDialog(this);
			}
		}

		private void aboutButton_Click(object sender, EventArgs e)
		{
			// ProductVersion is read from the running assembly's version attributes.
			this.ShowMessageBox("Welmelio version " + Application.ProductVersion, "Om Welmelio", MessageBoxButtons.OK, MessageBoxIcon.Information);
		}

		#endregion
	}
}
