using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Welmelio.Common.Presentation;

namespace AlveRa.Tests
{
	/// <summary>
	/// Answers the plug-in's dialogs as a user would: the folder picker gets Target, a form with an
	/// enabled "okButton" is confirmed (in the restore dialog once Choose, if given, returns true for
	/// its tree), other forms (DownloadDialog) close themselves. The restore's questions (message
	/// boxes, the overwrite question) are kept in Messages ("caption: text") and answered from
	/// Answers, a DialogResult name or a button's text; with none left, Cancel or "Nej".
	/// </summary>
	class TestUI : IMainUI
	{
		public string Target;
		public Func<TreeView, bool> Choose;
		public Queue<string> Answers = new Queue<string>();
		public List<string> Messages = new List<string>();
		HashSet<Form> answered = new HashSet<Form>();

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
					foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.Visible && answered.Add(f) && (f.GetType().Name == "MessageBoxForm" || f.GetType().Name == "MemoryBox")).ToList())
					{
						string answer = Answers.Count > 0 ? Answers.Dequeue() : null;
						if (box.GetType().Name == "MemoryBox")
						{
							Messages.Add(box.Text + ": " + box.Controls.Cast<Control>().First(c => c is Label).Text);
							box.Controls.OfType<Button>().First(b => b.Text == (answer ?? "Nej")).PerformClick();
						}
						else
						{
							Messages.Add(box.Text + ": " + box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
							box.DialogResult = (DialogResult)Enum.Parse(typeof(DialogResult), answer ?? "Cancel");
						}
					}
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
