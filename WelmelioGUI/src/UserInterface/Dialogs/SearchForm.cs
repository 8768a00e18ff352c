/*
 * Searches for files or directories at a chosen restore point and restores the selected hits
 * through a GUI plugin. The constructor fills the plugin and search-type lists and connects the
 * form to the shared static finder. The pattern box, date picker and type box each pass their
 * value into the finder, which raises result and progress events, possibly from another thread.
 * Those events are marshalled to the UI thread, where results fill the list view and progress
 * updates the bar and label. Selecting results enables the restore button, which passes the
 * selected descriptors and the picker's time to the selected plugin.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;

using System.Text.RegularExpressions;

using Welmelio.Common.GlobalSearch;
using Welmelio.Common.Presentation;
using Welmelio.Common.PluginSystem;

namespace Welmelio.UserInterface.Dialogs
{
	public partial class SearchForm : Form
	{
		/// <summary>
		/// Static, so the restore point, pattern and plugin are kept between dialogs; OnShown reads
		/// the restore point back. It starts at the end of today.
		/// </summary>
		private static GlobalFinder finder = new GlobalFinder(DateTime.Now.Date.AddDays(1).AddTicks(-1));

		// initializers
		public SearchForm()
		{
			InitializeComponent();
			// Each form instance subscribes to the same static finder, so OnFormClosed must remove
			// these handlers.
			finder.NewResultsAvailable += finder_NewResultsAvailable;
			finder.ProgressChanged += finder_ProgressChanged;

			// Setup plugins and lists

			foreach (Guid guid in PluginManager.GetGUIPluginGuids())
			{
				IGUIPlugin plugin = PluginManager.GetGUIPlugin(guid);
				// The plugin with this display name is listed under a fixed label and becomes the
				// default; every other plugin is listed under its own display name.
				if (plugin.DisplayName == "Welmelio - Core")
				{
					PluginDescriptor pluginDesc = new PluginDescriptor("Filer", plugin);
					pluginChooser.Items.Add(pluginDesc);
					finder.SetPlugin(plugin);
					// Setting SelectedItem raises pluginChooser_SelectedIndexChanged, which calls
					// SetPlugin again with the same plugin.
					pluginChooser.SelectedItem = pluginDesc;
				}
				else
				{
					PluginDescriptor pluginDesc = new PluginDescriptor(plugin.DisplayName, plugin);
					pluginChooser.Items.Add(pluginDesc);
				}
			}

			SearchTypeDescriptor fileSearch = new SearchTypeDescriptor("Filsökning", SearchType.File);
			SearchTypeDescriptor directorySearch = new SearchTypeDescriptor("Katalogsökning", SearchType.Directory);
			searchTypeBox.Items.Add(fileSearch);
			searchTypeBox.Items.Add(directorySearch);
			// Default: Find files
			searchTypeBox.SelectedItem = fileSearch;

			// Hide unimplemented functionality
			pluginChooser.Enabled = false;
		}

		/// <summary>
		/// The finder is static and outlives the form, so its handlers are removed on close.
		/// </summary>
		protected override void OnFormClosed(FormClosedEventArgs e)
		{
			finder.NewResultsAvailable -= finder_NewResultsAvailable;
			finder.ProgressChanged -= finder_ProgressChanged;
			base.OnFormClosed(e);
		}

		protected override void OnShown(EventArgs e)
		{
			// MaxDate (the end of today) is set before Value because a Value above MaxDate throws.
			dateTimePicker.MaxDate = DateTime.Now.Date.AddDays(1).AddTicks(-1);
			// Setting Value raises dateTimePicker_ValueChanged, which writes the same value back
			// into the finder.
			dateTimePicker.Value = finder.GetRestorePoint();
			base.OnShown(e);
		}

		// Methods
		private void DoSearch(string pattern)
		{
			finder.SetPattern(pattern);
		}

		private void SearchPattern_TextChanged(object sender, System.EventArgs e)
		{
			// Escaping makes the typed text match literally: "a.b" becomes "a\.b", so the dot
			// matches only a dot. The background shows whether the finder accepted the pattern.
			string pattern = Regex.Escape(SearchPattern.Text);
			bool valid = finder.SetPattern(pattern);
			if (valid)
			{
				SearchPattern.BackColor = Color.White;
			}
			else
			{
				SearchPattern.BackColor = Color.Red;
			}
		}

		// Eventhandler for the cross thread call from the finder
		public void finder_NewResultsAvailable(object sender, EventArgs e)
		{
			if (this.InvokeRequired)
			{
				// Invoke runs this handler again on the UI thread, where InvokeRequired is false,
				// and blocks the calling thread until it returns.
				this.Invoke(new EventHandler(finder_NewResultsAvailable), sender, e);
				return;
			}
			List<GenericDescriptor> list = finder.GetResult();

			// The list is cleared before the count check, so an empty result leaves the view empty
			// and the label blank.
			resultView.Items.Clear();
			if (list.Count > 0)
			{
				progressDescription.Text = "Hittade " + list.Count + " matcher på " + finder.stateInfo.execTime + "ms";

				List<ListViewItem> items = new List<ListViewItem>();
				foreach (GenericDescriptor file in list)
				{
					// Tag keeps the descriptor so that RestoreFiles and RestoreDirectories can
					// read it back from the selected items.
					ListViewItem item = new ListViewItem(file.FullName);
					item.Tag = file;
					items.Add(item);
				}
				resultView.Items.AddRange(items.ToArray());
				if (resultView.Columns.Count > 0)
				{
					// A width of -1 makes the ListView size the column to its longest item.
					resultView.Columns[0].Width = -1;
				}
			}
			else
			{
				progressDescription.Text = "";
			}
		}

		private void finder_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			if (this.InvokeRequired)
			{
				this.Invoke(new ProgressChangedEventHandler(finder_ProgressChanged), sender, e);
				return;
			}
			// The percentage must lie between the bar's Minimum and Maximum (0 and 100 by
			// default), or setting Value throws.
			progressBar.Value = e.ProgressPercentage;
			StateInfo info;
			// If UserState is not a StateInfo, a fresh StateInfo is used instead, so the code
			// below never reads state from null.
			if (e.UserState is StateInfo)
			{
				info = (StateInfo)e.UserState;
			}
			else
			{
				info = new StateInfo();
			}
			
			SearchState state = info.state;
			// While building, only a folder count is known, so the bar switches to marquee instead
			// of showing a percentage.
			if (state == SearchState.Buildning)
			{
				progressBar.Style = ProgressBarStyle.Marquee;
				progressDescription.Text = status2Text(info);
			}
			else
			{
				progressBar.Style = ProgressBarStyle.Continuous;
				progressDescription.Text = status2Text(info);
			}
		}

		private string status2Text(StateInfo stateInfo)
		{
			string status = "";
			// A state not listed here returns an empty string, which clears the label. For
			// example, Fetching with progress 40 ends in "40%".
			switch (stateInfo.state)
			{
				case SearchState.Buildning:
					status = "Hämtar struktur från server: " + stateInfo.numberOfExistingFolders;
					break;
				case SearchState.Fetching:
					status = "Hämtar filinformation från server: " + stateInfo.progress + "%";
					break;
				case SearchState.Searching:
					status = "Söker: " + stateInfo.progress + "%";
					break;
			}
			return status;
		}

		private void pluginChooser_SelectedIndexChanged(object sender, EventArgs e)
		{
			PluginDescriptor pluginDescriptor = pluginChooser.SelectedItem as PluginDescriptor;
			IGUIPlugin plugin = pluginDescriptor.plugin;
			finder.SetPlugin(plugin);
		}

		private void searchTypeBox_SelectedIndexChanged(object sender, EventArgs e)
		{
			// restoreType throws if nothing is selected; the constructor selects a type before any
			// later change.
			finder.SetSearchType(restoreType());
			if (restoreType() == SearchType.File)
			{
				RestoreButton.Text = "Återställ filer";
			}
			else
			{
				RestoreButton.Text = "Återställ kataloger";
			}
		}

		private void dateTimePicker_ValueChanged(object sender, EventArgs e)
		{
			finder.SetRestorePoint(dateTimePicker.Value);
		}

		private void RestoreButton_Click(object sender, System.EventArgs e)
		{
			// The restore follows the search type currently selected, not necessarily the type
			// that produced the listed results.
			if (restoreType() == SearchType.File)
			{
				RestoreFiles();
			}
			else
			{
				RestoreDirectories();
			}
		}

		private void RestoreFiles()
		{
			List<ListViewItemDescriptor> list = new List<ListViewItemDescriptor>();
			foreach (ListViewItem item in resultView.SelectedItems)
			{
				// Selected items whose Tag is not a ListViewItemDescriptor are skipped. If none
				// remain, no restore call is made.
				if (item.Tag is ListViewItemDescriptor)
				{
					list.Add(item.Tag as ListViewItemDescriptor);
				}
			}
			if (list.Count > 0)
			{
				PluginDescriptor pluginDescriptor = pluginChooser.SelectedItem as PluginDescriptor;
				IGUIPlugin plugin = pluginDescriptor.plugin;

				// The picker's value is the same time that was sent to the finder through
				// dateTimePicker_ValueChanged.
				plugin.RestoreFiles(dateTimePicker.Value, list);
			}
		}

		private void RestoreDirectories()
		{
			List<TreeNodeDescriptor> list = new List<TreeNodeDescriptor>();
			foreach (ListViewItem item in resultView.SelectedItems)
			{
				// Only TreeNodeDescriptor tags are collected for a directory restore.
				if (item.Tag is TreeNodeDescriptor)
				{
					list.Add(item.Tag as TreeNodeDescriptor);
				}
			}
			if (list.Count > 0)
			{
				PluginDescriptor pluginDescriptor = pluginChooser.SelectedItem as PluginDescriptor;
				IGUIPlugin plugin = pluginDescriptor.plugin;

				plugin.RestoreFolders(dateTimePicker.Value, list);
			}
		}

		private SearchType restoreType()
		{
			SearchTypeDescriptor searchTypeDescriptor = searchTypeBox.SelectedItem as SearchTypeDescriptor;
			return searchTypeDescriptor.SearchT;
		}

		private void resultView_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (resultView.SelectedItems.Count > 0)
			{
				RestoreButton.Enabled = true;
				// For example, 3 selected out of 120 shows "3 av 120 valda", replacing the
				// progress text. Clearing the selection leaves the text unchanged.
				progressDescription.Text = resultView.SelectedItems.Count + " av " + resultView.Items.Count + " valda";
			}
			else
				RestoreButton.Enabled = false;
		}
	}
}
