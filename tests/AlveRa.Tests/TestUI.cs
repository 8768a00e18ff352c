using System;
using System.Windows.Forms;
using Welmelio.Common.Presentation;

namespace AlveRa.Tests
{
	/// <summary>
	/// Answers the plug-in's dialogs as a user would: the folder picker gets Target, a form with an
	/// enabled "okButton" is confirmed (in the restore dialog once Choose, if given, returns true for
	/// its tree), other forms (DownloadDialog) close themselves.
	/// </summary>
	class TestUI : IMainUI
	{
		public string Target;
		public Func<TreeView, bool> Choose;

		public void Shutdown() { }

		public DialogResult ShowMessageBox(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
		{
			throw new Exception(caption + ": " + text);
		}

		public DialogResult ShowDialog(CommonDialog dialog)
		{
			((FolderBrowserDialog)dialog).SelectedPath = Target;
			return DialogResult.OK;
		}

		public DialogResult ShowForm(Form dialog)
		{
			DateTime end = DateTime.Now.AddSeconds(60);
			using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 })
			{
				timer.Tick += delegate
				{
					Control[] ok = dialog.Controls.Find("okButton", false), tree = dialog.Controls.Find("remoteTreeView", false);
					if (DateTime.Now > end)
						dialog.Close();
					else if ((Choose == null || tree.Length == 0 || Choose((TreeView)tree[0])) && ok.Length > 0 && ok[0].Enabled)
						((Button)ok[0]).PerformClick();
				};
				timer.Start();
				return dialog.ShowDialog();
			}
		}
	}
}
