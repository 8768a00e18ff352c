/*
 * Lets the user pick folders from a tree whose contents a background worker fetches for a fixed
 * point in time. InitializePlugins sends the root request, and each expand sends another request
 * with the expanded node as context. The completion handler runs on the UI thread and either adds
 * root nodes or merges a fresh child list into that node. Check changes cascade to loaded
 * descendants and rebuild chosenFolders and excludeFolders, which OK rebuilds once more before
 * closing. Callers then read ChosenFolders, ExcludeFolders and RecreateFolderMethod; expanded-node
 * bookkeeping and child merging match descriptors by Name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Welmelio.Common.LogSystem;
using Welmelio.Common.Presentation;
using Welmelio.Common.PluginSystem;
using AlveRa.Presentation.Dialogs.DialogWorkers;

namespace AlveRa.Presentation.Dialogs
{
    /// <summary>
    /// Plain data holder pairing a path and a redirected-folder flag with optional login
    /// credentials; it has no behaviour of its own.
    /// </summary>
    public class GenericPath
    {
        public string path;
        public bool isRedirectedFolder;

        public bool requiresLogin;
        public string username;
        public string password;
    }

    /// <summary>
    /// GUI Klassen för hämtning av kataloglistor.
    /// </summary>
    #region public class ChooseFoldersDialog : Form
    public class ChooseFoldersDialog : Form
    {
        #region #Fields (14) 

        /// <summary>
        /// Fetches descriptor lists asynchronously; its completion event may arrive off the UI
        /// thread, which is why worker_GetRemoteFoldersCompleted re-posts itself through
        /// BeginInvoke.
        /// </summary>
        private DialogWorkers.ChooseFoldersDialogWorker worker;
        /// <summary>
        /// Passed unchanged with every folder request, so all levels of the tree describe the same
        /// point in time.
        /// </summary>
        private DateTime time;
        /// <summary>
        /// Target folders whose CustomData FullName paths decide which roots expandRoots opens and
        /// which new child nodes expandSelectedFolder expands or checks.
        /// </summary>
        private List<TreeNodeDescriptor> folders;
        /// <summary>
        /// Descriptors of currently expanded nodes, looked up by Name, so a refreshed list can
        /// re-request and re-expand them.
        /// </summary>
        private List<TreeNodeDescriptor> remoteExpandedNodes;

        /// <summary>
        /// Replaced with a new list on every rebuild and holds only the topmost checked nodes'
        /// descriptors.
        /// </summary>
        private List<TreeNodeDescriptor> chosenFolders;
        /// <summary>
        /// FileIDs of every unchecked non-root node, rebuilt together with chosenFolders.
        /// </summary>
        private List<UInt64?> excludeFolders;

        private System.ComponentModel.IContainer components;
        private NoDoubleClickTreeView remoteTreeView;
        private System.Windows.Forms.ImageList folderImageList;
        private System.Windows.Forms.Button okButton;
        private System.Windows.Forms.Button cancelButton;
        private System.Windows.Forms.RadioButton radioButton1;
        private System.Windows.Forms.RadioButton radioButton2;
        private System.Windows.Forms.Label label1;

        #endregion #Fields 

        #region Properties


        /// <summary>
        /// Returns the current list object; because rebuilds assign a new list instead of clearing,
        /// a reference taken earlier keeps its old contents.
        /// </summary>
        public List<TreeNodeDescriptor> ChosenFolders
        {
            get { return chosenFolders; }
        }

        public List<UInt64?> ExcludeFolders
        {
            get { return excludeFolders; }
        }

        /// <summary>
        /// Read from the radio buttons at call time; radioButton1 starts checked, so the default is
        /// ChooseFolder.
        /// </summary>
        public RecreateFolderMethod RecreateFolderMethod
        {
            get 
            { 
                if(radioButton2.Checked)
                    return RecreateFolderMethod.RecreateBackupFolder;
                else
                    return RecreateFolderMethod.ChooseFolder;  
            }
        }
        #endregion

        #region #Constructors (1) 

        /// <summary>
        /// Constructor for ChooseFolderDialog-objektet
        /// </summary>
        public ChooseFoldersDialog(DateTime time, List<TreeNodeDescriptor> folders)
        {
            this.time = time;
            this.folders = folders;

            this.remoteExpandedNodes = new List<TreeNodeDescriptor>();
            this.chosenFolders = new List<TreeNodeDescriptor>();

            this.excludeFolders = new List<UInt64?>();

            this.worker = new ChooseFoldersDialogWorker();
            this.worker.Start();
            // Subscribed before InitializePlugins issues the first request, so the root list
            // always has a handler.
            this.worker.GetRemoteFoldersCompleted += new WorkerTreeNodeDescriptorEventHandler(worker_GetRemoteFoldersCompleted);

            this.InitializeComponent();

            // Must follow InitializeComponent, which creates folderImageList and remoteTreeView.
            this.InitializeTreeViews();
            this.InitializePlugins();

            // Preset so closing by any route other than OK reports Cancel.
            this.DialogResult = DialogResult.Cancel;
        }

        #endregion #Constructors 

        #region #Methods (22) 

        private void InitializeTreeViews()
        {
            // Registers the fallback image under the key the tree view uses for nodes without
            // their own icon.
            folderImageList.Images.Add("default", SystemIcons.Information);
            remoteTreeView.ImageKey = "default";
            remoteTreeView.SelectedImageKey = "default";
        }

        private void InitializePlugins()
        {
            // Hämta från plugins
            foreach (Guid guid in PluginManager.GetGUIPluginGuids())
            {
                IGUIPlugin plugin = PluginManager.GetGUIPlugin(guid);
                // Only the plugin matching this fixed GUID is used; the first match sends the root
                // request with no parent descriptor and no context node, which the completion
                // handler treats as the first fill. With no match, no request is sent and the tree
                // stays empty.
                if (plugin.Identifier.CompareTo(new Guid("{976B19AE-6D50-44c1-B2AA-C55C6957DD9C}")) == 0)
                {
                    this.worker.BeginGetRemoteFolders(plugin.Identifier, this.time, null, null);
                    return;
                }
            }
        }

        private void remoteTreeView_BeforeCheck(object sender, TreeViewCancelEventArgs e)
        {
            TreeNode tn = e.Node;
            TreeNodeDescriptor descriptor = (TreeNodeDescriptor)tn.Tag;
            if (descriptor == null)
                return;
            // Root nodes can never be checked; clicking one expands it instead, which triggers a
            // fetch of its children.
            if (tn.Parent == null)
            {
                e.Cancel = true;
                tn.Expand();
            }
            if (tn.ImageKey.Equals("WELMELIO.WORKING.NODE"))
                e.Cancel = true;
        }

        private void remoteTreeView_AfterCheck(object sender, TreeViewEventArgs e)
        {
            TreeNode tn = e.Node;
            if (tn.Parent == null)
                tn.Checked = false;
            TreeNodeDescriptor descriptor = (TreeNodeDescriptor)tn.Tag;
            if (descriptor == null)
                return;
            // Detached so the Checked assignments made by modifyChildrenCheckState do not re-enter
            // this handler once per descendant; both are reattached at the end.
            this.remoteTreeView.AfterCheck -= new TreeViewEventHandler(remoteTreeView_AfterCheck);
            this.remoteTreeView.BeforeCheck -= new TreeViewCancelEventHandler(remoteTreeView_BeforeCheck);
            // Checking cascades to every loaded descendant, but unchecking cascades only on a
            // collapsed node, so an expanded node's visible children keep their own states.
            if (tn.Checked)
            {
                this.modifyChildrenCheckState(tn.Checked, tn.Nodes);
            }
            else if (!tn.IsExpanded)
                this.modifyChildrenCheckState(tn.Checked, tn.Nodes);

            this.createChosenFoldersList();
            this.createExcludeFoldersList();

            // OK stays enabled only while at least one folder is chosen.
            if (this.chosenFolders.Count > 0)
                this.okButton.Enabled = true;
            else
                this.okButton.Enabled = false;
            // With 0 or 1 chosen folders the label is singular; with 3 it ends in "(3)".
            if (this.chosenFolders.Count < 2)
                this.radioButton1.Text = "Välj katalog att återskapa i";
            else
                this.radioButton1.Text = "Välj kataloger att återskapa i (" + this.chosenFolders.Count + ")";
            this.remoteTreeView.AfterCheck += new TreeViewEventHandler(remoteTreeView_AfterCheck);
            this.remoteTreeView.BeforeCheck += new TreeViewCancelEventHandler(remoteTreeView_BeforeCheck);
        }

        /// <summary>
        /// Depth-first recursion over all loaded descendants, placeholder children included.
        /// </summary>
        private void modifyChildrenCheckState(bool parentCheckState, TreeNodeCollection nodeCollection)
        {
            foreach (TreeNode node in nodeCollection)
            {
                node.Checked = parentCheckState;
                if (node.Nodes.Count > 0)
                    this.modifyChildrenCheckState(parentCheckState, node.Nodes);
            }
        }

        private void remoteTreeView_AfterExpand(object sender, TreeViewEventArgs e)
        {
            // get back TreeNodeDescriptor
            TreeNodeDescriptor parentFolder = (TreeNodeDescriptor)e.Node.Tag;
            if (parentFolder == null)
                return;
            // add current descriptor to expandednodes list
            if (this.remoteExpandedNodes != null)
            {
                // Linear search by Name keeps a single entry per folder however often it is
                // expanded.
                bool alreadyListed = false;
                foreach (TreeNodeDescriptor folder in this.remoteExpandedNodes)
                {
                    if (parentFolder.Name.Equals(folder.Name))
                    {
                        alreadyListed = true;
                        break;
                    }
                }
                if (!alreadyListed)
                    this.remoteExpandedNodes.Add(parentFolder);
            }
            // Children are requested on every expand, not only the first, with the node as context
            // so the result is merged under it.
            this.worker.BeginGetRemoteFolders(parentFolder.HandlerGuid, this.time, parentFolder, e.Node);
        }

        private void remoteTreeView_AfterCollapse(object sender, TreeViewEventArgs e)
        {
            if (this.remoteExpandedNodes != null)
            {
                // Forgetting the node stops later refreshes from re-requesting and re-expanding
                // it.
                this.remoteExpandedNodes.Remove((TreeNodeDescriptor)e.Node.Tag);
            }
        }

        private void worker_GetRemoteFoldersCompleted(object sender, WorkerTreeNodeDescriptorEventArgs e)
        {
            if (this.InvokeRequired)
            {
                // Re-posts the same arguments to the UI thread and returns, so everything below
                // runs only on that thread.
                this.BeginInvoke(new WorkerTreeNodeDescriptorEventHandler(this.worker_GetRemoteFoldersCompleted), sender, e);
                return;
            }
            // On failure the user is told and the error logged, and the tree is left unchanged.
            if (e.Exception != null)
            {
                MessageBox.Show("Okänt fel \"" + e.Exception.GetType().ToString() + "\" inträffade när kataloglistan hämtades.", "Felmeddelande", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                Log.Instance.WriteLine(LogLevel.Error, "Okänt fel \"" + e.Exception.GetType().ToString() + "\" inträffade när kataloglistan hämtades.");
                return;
            }
            if (e.DescriptorList == null)
            {
                return;
            }
            // Paired with EndUpdate and ResumeLayout at the end so the many node changes repaint
            // once.
            this.remoteTreeView.SuspendLayout();
            this.remoteTreeView.BeginUpdate();

            // The context is the node passed to BeginGetRemoteFolders; null means the root request
            // from InitializePlugins.
            TreeNode tn = (TreeNode)e.Context;

            // 1st time fill
            if (tn == null)
            {
                //Create the nodes
                foreach (TreeNodeDescriptor fd in e.DescriptorList)
                {
                    // Roots are deduplicated with the descriptor's Equals, so a repeated root
                    // response adds nothing new.
                    bool alreadyListed = false;
                    foreach (TreeNode node in this.remoteTreeView.Nodes)
                    {
                        if (node.Tag != null && node.Tag is TreeNodeDescriptor)
                        {
                            TreeNodeDescriptor nd = node.Tag as TreeNodeDescriptor;
                            if (nd.Equals(fd))
                            {
                                alreadyListed = true;
                                break;
                            }
                        }
                    }
                    if (!alreadyListed)
                    {
                        TreeNode newNode = this.CreateTreeNode(null, fd);
                        // add current descriptor to local list
                        this.remoteTreeView.Nodes.Add(newNode);

                        // if exists expand
                        if (this.ContainsTreeNodeDescriptor(this.remoteExpandedNodes, fd))
                        {
                            this.worker.BeginGetRemoteFolders(fd.HandlerGuid, this.time, fd, newNode);
                            newNode.Expand();
                        }
                    }
                }
                // Runs after all roots exist, since it finds them by display text.
                this.expandRoots();
            }
            // not first time
            else
            {
                // The placeholder goes first so only real children take part in the merge below.
                if (tn.Nodes.ContainsKey("WELMELIO.WORKING.NODE"))
                    tn.Nodes.RemoveByKey("WELMELIO.WORKING.NODE");
                TreeNodeCollection treeNodes = tn.Nodes;
                // clear previously
                for (int i = treeNodes.Count - 1; i >= 0; i--)
                {
                    TreeNode node = treeNodes[i];
                    if (!this.ContainsTreeNodeDescriptor(e.DescriptorList,(TreeNodeDescriptor)node.Tag))
                    {
                        node.Nodes.Clear();
                        treeNodes.Remove(node);
                    }
                }
                // fill with nodes
                foreach (TreeNodeDescriptor newFD in e.DescriptorList)
                {
                    //determine if treenode already exists, if so just replace info
                    if (tn.Nodes.ContainsKey(newFD.Name))
                    {
                        // change treenode info
                        TreeNode updateNode = tn.Nodes[newFD.Name];
                        TreeNodeDescriptor oldFD = (TreeNodeDescriptor)updateNode.Tag;
                        updateNode.Tag = newFD;

                        //if descriptor displayoption changed to disabled
                        if ((oldFD.DisplayOptions & DisplayOptions.EnableView) != DisplayOptions.EnableView
                                && (newFD.DisplayOptions & DisplayOptions.EnableView) == DisplayOptions.EnableView)
                        {
                            updateNode.NodeFont = new Font(Control.DefaultFont, FontStyle.Strikeout);
                            updateNode.ForeColor = Color.DarkRed;
                            updateNode.Collapse();
                            updateNode.Nodes.Clear();
                        }
                        // if descriptor displayoption changed to inbackup
                        else if ((oldFD.DisplayOptions & DisplayOptions.InBackupAndKeepHistory) != DisplayOptions.InBackupAndKeepHistory
                                    && (newFD.DisplayOptions & DisplayOptions.InBackupAndKeepHistory) == DisplayOptions.InBackupAndKeepHistory)
                        {
                            updateNode.NodeFont = Control.DefaultFont;
                            updateNode.ForeColor = Color.Red;
                            updateNode.Collapse();
                            updateNode.Nodes.Clear();
                        }
                        // if descriptor displayoption changed to nodispaly
                        if ((oldFD.DisplayOptions & (DisplayOptions.EnableView | DisplayOptions.InBackupAndKeepHistory)) != DisplayOptions.None
                                && (newFD.DisplayOptions & (DisplayOptions.EnableView | DisplayOptions.InBackupAndKeepHistory)) == DisplayOptions.None)
                        {
                            updateNode.NodeFont = Control.DefaultFont;
                            updateNode.ForeColor = SystemColors.ControlText;
                        }
                        // if descriptor displayoption changed to enableexpandission
                        if ((oldFD.DisplayOptions & DisplayOptions.AllowExpansion) != DisplayOptions.AllowExpansion
                            && (newFD.DisplayOptions & DisplayOptions.AllowExpansion) == DisplayOptions.AllowExpansion)
                        {
                            updateNode.Collapse();
                            updateNode.Nodes.Add("WELMELIO.WORKING.NODE", "Hämtar information...", "working");
                        }
                        // if descriptor displayoption was enabled but now changed to disabled do not retrieve files info
                        else if ((oldFD.DisplayOptions & DisplayOptions.AllowExpansion) == DisplayOptions.AllowExpansion
                            && (newFD.DisplayOptions & DisplayOptions.AllowExpansion) != DisplayOptions.AllowExpansion)
                        {
                            updateNode.Collapse();
                            updateNode.Nodes.Clear();
                        }
                        // if descriptor remote expanded local not update normally
                        if (this.ContainsTreeNodeDescriptor(this.remoteExpandedNodes, newFD))
                        {
                            this.worker.BeginGetRemoteFolders(newFD.HandlerGuid, this.time, newFD, updateNode);
                            updateNode.Expand();
                        }
                        // Merged children take the parent's check state.
                        updateNode.Checked = tn.Checked;
                    }
                    else
                    {
                        // CreateTreeNode already adds the node to tn.Nodes; expandSelectedFolder
                        // may then expand or check it.
                        TreeNode newNode = this.CreateTreeNode(tn, newFD);
                        newNode.Checked = tn.Checked;
                        this.expandSelectedFolder(newNode);
                    }
                }
            }

            this.remoteTreeView.EndUpdate();
            this.remoteTreeView.ResumeLayout(true);
        }



        #region helpfunctions

        /// <summary>
        /// Funktionen går igenom alla paths och givet en roots prefix markerar den att den ska expanderas
        /// </summary>
        private void expandRoots()
        {
            // check if a specific folder was going to be showed
            foreach (TreeNodeDescriptor fd in this.folders)
            {
                // A FullName starting with two backslashes opens the root labelled
                // "Nätverkskataloger", anything else the root labelled "Lokala kataloger"; roots
                // are matched by text.
                string fullname = ((CustomDataContainer)fd.CustomData).FullName;
                //Always expand network folders.
                foreach (TreeNode node in this.remoteTreeView.Nodes)
                {
                    if (fullname.StartsWith(@"\\") && node.Text.Equals("Nätverkskataloger"))
                    {
                        node.Expand();
                        break;
                    }
                    else if (!fullname.StartsWith(@"\\") && node.Text.Equals("Lokala kataloger"))
                    {
                        node.Expand();
                        break;
                    }
                }
            }
        }

        private void expandSelectedFolder(TreeNode node)
        {
            // check if its a folder in the path
            TreeNodeDescriptor fd = (TreeNodeDescriptor)node.Tag;
            string fullname = ((CustomDataContainer)fd.CustomData).FullName;
            foreach (TreeNodeDescriptor folder in this.folders)
            {
                string folderFullname = ((CustomDataContainer)folder.CustomData).FullName;
                // Example: target C:\A\B named B splits into C:, A, B and builds the prefixes C:\A
                // and C:\A\B; a node with FullName C:\A is expanded, one with C:\A\B is checked.
                // The name test is a substring check, and the first segment alone is never
                // compared.
                string[] splitName = folderFullname.Split(Path.DirectorySeparatorChar);
                string pathPrefix = splitName[0];
                for (int i = 1; i < splitName.Length; i++)
                {
                    pathPrefix += Path.DirectorySeparatorChar + splitName[i];
                    if (pathPrefix.Equals(fullname) && !pathPrefix.Contains(folder.Name))
                    {
                        node.Expand();
                        return;
                    }
                    else if (pathPrefix.Equals(fullname) && pathPrefix.Contains(folder.Name))
                    {
                        // Setting Checked raises AfterCheck, which cascades to children, rebuilds
                        // both lists and updates the OK button.
                        node.Checked = true;
                        return;
                    }
                }
            }
        }

        #endregion


        private void createChosenFoldersList()
        {
            this.chosenFolders = new List<TreeNodeDescriptor>();
            List<TreeNode> treenodes = this.getCheckedTreeNodes(this.remoteTreeView.Nodes);
            for (int i = 0; i < treenodes.Count; i++)
            {
                TreeNode node = treenodes[i];
                // Placeholders are removed; stepping i back revisits the index the next item moved
                // into.
                if (node.Name.Equals("WELMELIO.WORKING.NODE"))
                {
                    treenodes.Remove(node);
                    i--;
                }
            }

            // Removes nodes whose parent is checked, leaving only topmost checked nodes; if A and
            // its child B are checked, only A remains. The parent's state is read from the tree,
            // so removal order does not matter.
            for (int i = treenodes.Count - 1; i >= 0; i--)
            {
                TreeNode node = treenodes[i];
                if (node.Parent != null && node.Parent.Checked)
                {
                    treenodes.Remove(node);
                }
            }
            foreach (TreeNode node in treenodes)
            {
                TreeNodeDescriptor selectedFolder = (TreeNodeDescriptor)node.Tag;
                if (selectedFolder != null)
                {
                    this.chosenFolders.Add(selectedFolder);
                }
            }
        }

        /// <summary>
        /// Pre-order traversal that also descends into unchecked nodes, so checked nodes under an
        /// unchecked parent are found.
        /// </summary>
        private List<TreeNode> getCheckedTreeNodes(TreeNodeCollection parentNode)
        {
            List<TreeNode> foundNodes = new List<TreeNode>();
            foreach (TreeNode node in parentNode)
            {
                if (node.Checked)
                {
                    foundNodes.Add(node);
                }
                if (node.Nodes.Count > 0)
                {
                    foundNodes.AddRange(this.getCheckedTreeNodes(node.Nodes));
                }
            }
            return foundNodes;
        }

        private void createExcludeFoldersList()
        {
            this.excludeFolders = new List<UInt64?>();
            List<TreeNode> treenodes = this.getUnCheckedTreeNodes(this.remoteTreeView.Nodes);
            for (int i = 0; i < treenodes.Count; i++)
            {
                TreeNode node = treenodes[i];
                // Placeholders and roots never enter the exclude list; for example, checked A with
                // unchecked child C yields C's FileID.
                if (node.Name.Equals("WELMELIO.WORKING.NODE") || node.Parent == null)
                {
                    treenodes.Remove(node);
                    i--;
                }
            }

            foreach (TreeNode node in treenodes)
            {
                TreeNodeDescriptor selectedFolder = (TreeNodeDescriptor)node.Tag;
                if (selectedFolder != null)
                {
                    this.excludeFolders.Add(selectedFolder.FileID);
                }
            }
        }

        /// <summary>
        /// Same traversal as getCheckedTreeNodes with the test inverted.
        /// </summary>
        private List<TreeNode> getUnCheckedTreeNodes(TreeNodeCollection parentNode)
        {
            List<TreeNode> foundNodes = new List<TreeNode>();
            foreach (TreeNode node in parentNode)
            {
                if (!node.Checked)
                {
                    foundNodes.Add(node);
                }
                if (node.Nodes.Count > 0)
                {
                    foundNodes.AddRange(this.getUnCheckedTreeNodes(node.Nodes));
                }
            }
            return foundNodes;
        }


        /// <summary>
        /// Root nodes are returned detached for the caller to add; child nodes are added to
        /// parent.Nodes keyed by descriptor Name, which the merge in
        /// worker_GetRemoteFoldersCompleted relies on.
        /// </summary>
        private TreeNode CreateTreeNode(TreeNode parent, TreeNodeDescriptor folderDescriptor)
        {
            TreeNode tn;
            if (parent == null)
                tn = new TreeNode(folderDescriptor.Name);
            else
                tn = parent.Nodes.Add(folderDescriptor.Name, folderDescriptor.Name);
            tn.Tag = folderDescriptor;
            // Style precedence is EnableView, then InBackupAndKeepHistory, then NotInBackup; only
            // the first matching flag applies.
            if ((folderDescriptor.DisplayOptions & DisplayOptions.EnableView) == DisplayOptions.EnableView)
            {
                tn.NodeFont = new Font(Control.DefaultFont, FontStyle.Strikeout);
                tn.ForeColor = Color.DarkRed;
            }
            else if ((folderDescriptor.DisplayOptions & DisplayOptions.InBackupAndKeepHistory) == DisplayOptions.InBackupAndKeepHistory)
            {
                tn.ForeColor = Color.Red;
            }
            else if ((folderDescriptor.DisplayOptions & DisplayOptions.NotInBackup) == DisplayOptions.NotInBackup)
            {
                tn.ForeColor = SystemColors.GrayText;
            }

            // Each icon key is registered in the image list once and reused by every later node
            // with that key.
            if (folderDescriptor.ClosedIconKey != null && !this.folderImageList.Images.ContainsKey(folderDescriptor.ClosedIconKey))
            {
                this.folderImageList.Images.Add(folderDescriptor.ClosedIconKey, folderDescriptor.ClosedIcon);
            }
            if (folderDescriptor.OpenIconKey != null && !this.folderImageList.Images.ContainsKey(folderDescriptor.OpenIconKey))
            {
                this.folderImageList.Images.Add(folderDescriptor.OpenIconKey, folderDescriptor.OpenIcon);
            }
            tn.ImageKey = folderDescriptor.ClosedIconKey;
            tn.SelectedImageKey = folderDescriptor.OpenIconKey;
            // The placeholder gives the node an expand glyph before its children are known;
            // expanding then raises AfterExpand, which fetches them.
            if ((folderDescriptor.DisplayOptions & DisplayOptions.AllowExpansion) == DisplayOptions.AllowExpansion)
            {
                tn.Nodes.Add("WELMELIO.WORKING.NODE", "Hämtar information...", "working");
            }
            tn.ContextMenuStrip = folderDescriptor.ContextMenu;
            return tn;
        }

        /// <summary>
        /// Linear scan comparing Names with String.Equals, so the match is ordinal and
        /// case-sensitive.
        /// </summary>
        private bool ContainsTreeNodeDescriptor(List<TreeNodeDescriptor> list, TreeNodeDescriptor fd)
        {
            foreach (TreeNodeDescriptor listFd in list)
            {
                if (listFd.Name.Equals(fd.Name))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Shuts down whatever the component might do at that point
        /// </summary>
        public void Shutdown()
        {
            // Stops the worker; FormClosed calls this, so every way of closing the dialog stops
            // it.
            if (worker != null)
            {
                this.worker.Stop();
            }
        }
        private void ChooseFoldersDialog_FormClosed(object sender, FormClosedEventArgs e)
        {
            this.Shutdown();
        }
        private void okButton_Click(object sender, EventArgs e)
        {
            // Rebuilt once more so the results reflect the tree's final state, not just the last
            // check event.
            this.createChosenFoldersList();
            this.createExcludeFoldersList();

            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        private void cancelButton_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }

        protected override void Dispose(bool disposing)
        {
            // The components container owns folderImageList and is disposed with it.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the controls and wires their events; okButton starts disabled and radioButton1
        /// starts checked.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.folderImageList = new System.Windows.Forms.ImageList(this.components);
            this.okButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            this.radioButton1 = new System.Windows.Forms.RadioButton();
            this.radioButton2 = new System.Windows.Forms.RadioButton();
            this.label1 = new System.Windows.Forms.Label();
            this.remoteTreeView = new AlveRa.Presentation.Dialogs.NoDoubleClickTreeView();
            this.SuspendLayout();
            // 
            // folderImageList
            // 
            this.folderImageList.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
            this.folderImageList.ImageSize = new System.Drawing.Size(16, 16);
            this.folderImageList.TransparentColor = System.Drawing.Color.Transparent;
            // 
            // okButton
            // 
            this.okButton.Enabled = false;
            this.okButton.Location = new System.Drawing.Point(37, 452);
            this.okButton.Name = "okButton";
            this.okButton.Size = new System.Drawing.Size(75, 23);
            this.okButton.TabIndex = 1;
            this.okButton.Text = "Ok";
            this.okButton.UseVisualStyleBackColor = true;
            this.okButton.Click += new System.EventHandler(this.okButton_Click);
            // 
            // cancelButton
            // 
            this.cancelButton.Location = new System.Drawing.Point(244, 452);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(75, 23);
            this.cancelButton.TabIndex = 2;
            this.cancelButton.Text = "Avbryt";
            this.cancelButton.UseVisualStyleBackColor = true;
            this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
            // 
            // radioButton1
            // 
            this.radioButton1.AutoSize = true;
            this.radioButton1.Checked = true;
            this.radioButton1.Location = new System.Drawing.Point(16, 395);
            this.radioButton1.Name = "radioButton1";
            this.radioButton1.Size = new System.Drawing.Size(150, 17);
            this.radioButton1.TabIndex = 3;
            this.radioButton1.TabStop = true;
            this.radioButton1.Text = "Välj katalog att återskapa i";
            this.radioButton1.UseVisualStyleBackColor = true;
            // 
            // radioButton2
            // 
            this.radioButton2.AutoSize = true;
            this.radioButton2.Location = new System.Drawing.Point(16, 418);
            this.radioButton2.Name = "radioButton2";
            this.radioButton2.Size = new System.Drawing.Size(206, 17);
            this.radioButton2.TabIndex = 4;
            this.radioButton2.TabStop = true;
            this.radioButton2.Text = "Återskapa i säkerhetskopierad katalog";
            this.radioButton2.UseVisualStyleBackColor = true;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(13, 379);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(122, 13);
            this.label1.TabIndex = 5;
            this.label1.Text = "Välj återskapningsmetod";
            // 
            // remoteTreeView
            // 
            this.remoteTreeView.CheckBoxes = true;
            this.remoteTreeView.ImageIndex = 0;
            this.remoteTreeView.ImageList = this.folderImageList;
            this.remoteTreeView.Location = new System.Drawing.Point(12, 12);
            this.remoteTreeView.Name = "remoteTreeView";
            this.remoteTreeView.SelectedImageIndex = 0;
            this.remoteTreeView.Size = new System.Drawing.Size(335, 360);
            this.remoteTreeView.TabIndex = 0;
            this.remoteTreeView.AfterCheck += new System.Windows.Forms.TreeViewEventHandler(this.remoteTreeView_AfterCheck);
            this.remoteTreeView.AfterCollapse += new System.Windows.Forms.TreeViewEventHandler(this.remoteTreeView_AfterCollapse);
            this.remoteTreeView.BeforeCheck += new System.Windows.Forms.TreeViewCancelEventHandler(this.remoteTreeView_BeforeCheck);
            this.remoteTreeView.AfterExpand += new System.Windows.Forms.TreeViewEventHandler(this.remoteTreeView_AfterExpand);
            // 
            // ChooseFoldersDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(359, 487);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.radioButton2);
            this.Controls.Add(this.radioButton1);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.remoteTreeView);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ChooseFoldersDialog";
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Välj kataloger att återskapa";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.ChooseFoldersDialog_FormClosed);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion #Methods 
    } 
    #endregion
}
