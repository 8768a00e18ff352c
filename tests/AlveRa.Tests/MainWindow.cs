using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Welmelio.UserInterface;
using Xunit;

namespace AlveRa.Tests
{
	/// <summary>
	/// The main window as WelmelioGUI shows it: shown, it loads the plug-ins, puts their items
	/// under "Lägg till" and gives them itself as IMainUI. Its message boxes are answered Yes and
	/// kept in Messages ("caption: text", the text from Mono's message box form); the plug-in's
	/// add-folder dialog gets Path typed in and OK.
	/// </summary>
	class MainWindow : IDisposable
	{
		public MainUI UI = new MainUI();
		public TreeView Tree;
		public ListView Files;
		public string Path;
		public List<string> Messages = new List<string>();
		System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
		HashSet<Form> answered = new HashSet<Form>();

		public MainWindow()
		{
			Tree = (TreeView)UI.Controls.Find("folderTree", true)[0];
			Files = (ListView)UI.Controls.Find("fileList", true)[0];
			timer.Tick += delegate { Answer(); };
			timer.Start();
			UI.Show();
		}

		void Answer()
		{
			foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.Visible && !answered.Contains(f)).ToList())
			{
				if (form.GetType().Name == "MessageBoxForm")
				{
					answered.Add(form);
					Messages.Add(form.Text + ": " + form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form));
					form.DialogResult = DialogResult.Yes;
				}
				else if (form.GetType().Name == "AddFolderDialog")
				{
					answered.Add(form);
					form.Controls["pathTextBox"].Text = Path;
					((Button)form.Controls["okButton"]).PerformClick();
				}
			}
		}

		public void Wait(Func<bool> done)
		{
			DateTime end = DateTime.Now.AddSeconds(60);
			while (!done())
			{
				Assert.True(DateTime.Now < end, "Fönstret svarade inte");
				Application.DoEvents();
				Thread.Sleep(20);
			}
		}

		ToolStripItem Button(string name)
		{
			ToolStripItem item = ((ToolStrip)UI.Controls.Find("toolStrip", true)[0]).Items[name];
			Assert.True(item.Enabled, name);
			return item;
		}

		/// <summary>"Lägg till", "Lokal katalog", with path typed in the dialog.</summary>
		public void Add(string path)
		{
			Path = path;
			ToolStripDropDownItem add = (ToolStripDropDownItem)Button("addFolderButton");
			ToolStripItem local = null;
			Wait(() => (local = add.DropDownItems.Cast<ToolStripItem>().FirstOrDefault(i => i.Text == "Lokal katalog")) != null);
			local.PerformClick();
		}

		/// <summary>"Ta bort" on the folder at the end of the path of node names.</summary>
		public void Remove(params string[] names)
		{
			Tree.SelectedNode = Node(names);
			Button("removeFolderButton").PerformClick();
		}

		/// <summary>The node at the end of the path of node names, its parents opened.</summary>
		public TreeNode Node(params string[] names)
		{
			TreeNode node = null;
			Wait(() =>
			{
				TreeNodeCollection nodes = Tree.Nodes;
				node = null;
				foreach (string name in names)
				{
					if (node != null)
						node.Expand();
					node = nodes.Cast<TreeNode>().FirstOrDefault(n => n.Text == name && n.Tag != null);
					if (node == null)
						return false;
					nodes = node.Nodes;
				}
				return true;
			});
			return node;
		}

		/// <summary>The file listed when the folder at the end of the path is chosen.</summary>
		public ListViewItem File(string name, params string[] folder)
		{
			ListViewItem item = null;
			Wait(() =>
			{
				TreeNode node = Node(folder);
				if (Tree.SelectedNode != node)
					Tree.SelectedNode = node;
				return (item = Files.Items.Cast<ListViewItem>().FirstOrDefault(i => i.Text == name)) != null;
			});
			return item;
		}

		/// <summary>
		/// A right click inside bounds of the control as the mouse gives it (pointer there, button
		/// down and up on the part under it: a list's items lie on Mono's inner item control; the up
		/// opens the context menu), a click on the menu's item named text, and the window's reload
		/// of its tree for the changed settings; or, with before done ahead of the click, no wait.
		/// </summary>
		public void Menu(Control control, Rectangle bounds, string text, Action before = null)
		{
			Point p = new Point(bounds.Left + 4, bounds.Top + bounds.Height / 2);
			Control under = control is ListView ? (Control)typeof(ListView).GetField("item_control", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(control) : control;
			Cursor.Position = control.PointToScreen(p);
			p = under.PointToClient(Cursor.Position);
			IntPtr at = (IntPtr)((p.Y << 16) | p.X);
			Send(under, 0x0204, (IntPtr)2, at);
			Send(under, 0x0205, IntPtr.Zero, at);
			ContextMenuStrip menu = control.ContextMenuStrip;
			menu.Close();
			TreeNode shown = Tree.Nodes[0];
			if (before != null)
				before();
			menu.Items.Cast<ToolStripItem>().Single(i => i.Text == text).PerformClick();
			if (before == null)
				Wait(() => shown.TreeView == null);
		}

		static void Send(Control control, int message, IntPtr wParam, IntPtr lParam)
		{
			typeof(Control).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance)
				.Invoke(control, new object[] { Message.Create(control.Handle, message, wParam, lParam) });
		}

		public void Dispose()
		{
			timer.Dispose();
			UI.Close();
			UI.Dispose();
		}
	}
}
