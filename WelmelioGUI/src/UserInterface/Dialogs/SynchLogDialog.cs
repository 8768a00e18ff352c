using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;

using Welmelio.Common.Report;

namespace Welmelio.UserInterface.Dialogs
{
	/// <summary>
	/// Shows the saved backup reports, newest first. The HTML of a report is shown as plain text,
	/// since Mono's WebBrowser cannot render it here. Closing with OK gives DialogResult.OK, which
	/// "-showreport" turns into exit code 0.
	/// </summary>
	public partial class SynchLogDialog : Form
	{
		/// <param name="standalone">True when the dialog is the program's only window
		/// ("-showreport"); it is then listed in the task bar and centred on the screen.</param>
		public SynchLogDialog(bool standalone)
		{
			InitializeComponent();

			if (standalone)
			{
				this.ShowInTaskbar = true;
				this.StartPosition = FormStartPosition.CenterScreen;
			}

			SynchReportManager.Instance.LoadFromXml();
			List<DateTime> times = SynchReportManager.Instance.GetReportDateTimes();
			times.Sort();
			times.Reverse();

			foreach (DateTime time in times)
			{
				this.reportChooser.Items.Add(new ReportTime(time));
			}

			if (this.reportChooser.Items.Count > 0)
			{
				this.reportChooser.SelectedIndex = 0;
			}
			else
			{
				this.reportText.Text = "Det finns inga backuprapporter ännu.";
			}
		}

		private void reportChooser_SelectedIndexChanged(object sender, EventArgs e)
		{
			ReportTime time = this.reportChooser.SelectedItem as ReportTime;

			if (time != null)
			{
				using (Stream stream = SynchReportManager.Instance.GetHTMLStream(time.StartTime))
				{
					this.reportText.Text = (stream != null) ? HtmlToText(new StreamReader(stream).ReadToEnd()) : "";
				}
			}
		}

		/// <summary>
		/// Ends rows, paragraphs, headings and breaks with a new line, separates cells with a tab,
		/// drops the other tags and decodes the entities.
		/// </summary>
		internal static string HtmlToText(string html)
		{
			string text = Regex.Replace(html, @"<(head|style|script)[^>]*>.*?</\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
			text = Regex.Replace(text, @"\s+", " ");
			text = Regex.Replace(text, @"<br\s*/?>|</(p|div|tr|h\d|li|table)>", "\r\n", RegexOptions.IgnoreCase);
			text = Regex.Replace(text, @"</t[dh]>", "\t", RegexOptions.IgnoreCase);
			text = Regex.Replace(text, @"<[^>]*>", "");
			text = WebUtility.HtmlDecode(text);
			text = Regex.Replace(text, @"[ \t]*\r\n[ \t]*", "\r\n");
			text = Regex.Replace(text, @"(\r\n){3,}", "\r\n\r\n");
			return text.Trim();
		}

		private void okButton_Click(object sender, EventArgs e)
		{
			this.DialogResult = DialogResult.OK;
			this.Close();
		}

		/// <summary>
		/// A report's start time (UTC), listed in local time.
		/// </summary>
		private class ReportTime
		{
			public DateTime StartTime;

			public ReportTime(DateTime startTime)
			{
				this.StartTime = startTime;
			}

			public override string ToString()
			{
				return this.StartTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
			}
		}
	}
}
