/*
 * Runs the backup plug-in end to end against the server named by WELMELIO_TEST_SERVER.
 * BackupFixture is created once and shared by every test in AlveRaTests. It builds a temporary
 * folder tree, registers that tree with the plug-in's settings through reflection, and runs two
 * backups with one file rewritten between them, keeping each run's report as XML. The tests then
 * browse, restore, exclude and count through the GUI plug-in, a TestUI that takes queued answers
 * and a MainWindow that drives menus. Tests that add their own folders remove them again in
 * finally blocks, so later tests see only the fixture's folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Welmelio.Common.Communication;
using Welmelio.Common.PluginSystem;
using Welmelio.Common.Presentation;
using Welmelio.Common.Report;
using Welmelio.Common.Security;
using Welmelio.Common.Settings;
using Xunit;

namespace AlveRa.Tests
{
	/// <summary>
	/// Loads Plugins/AlveRa.dll through PluginManager as the monitor and the GUI do, adds a folder
	/// through CoreSettings (*.tmp excluded) and backs it up twice, a file changed in between, to
	/// the backup server stand-in at WELMELIO_TEST_SERVER. Settings.xml and AlveRa.xml are put back.
	/// </summary>
	public class BackupFixture : IDisposable
	{
		public IGUIPlugin Gui;
		public IMonitorPlugin Monitor;
		public string Work, Dir;
		/// <summary>
		/// Old is the first content of a.txt. Big is filled with seeded random bytes in Prepare, so
		/// a restored sub/b.bin can be compared byte for byte.
		/// </summary>
		public byte[] Old = Encoding.UTF8.GetBytes("första versionen"), Big = new byte[40000];
		/// <summary>
		/// Taken after the first backup and more than a second before a.txt is rewritten, so
		/// listing the server as of this time sees only the first version.
		/// </summary>
		public DateTime BeforeChange;
		public List<XmlDocument> Reports = new List<XmlDocument>();
		string[] files = { SettingsManager.DataPath + "Settings.xml", SettingsManager.PluginDataPath + "AlveRa.xml" };
		/// <summary>
		/// Parallel to files. A null entry means the file did not exist beforehand, so Dispose
		/// deletes it instead of writing it back.
		/// </summary>
		byte[][] kept;
		/// <summary>
		/// The plug-in's CoreSettings type, reached through the GUI plug-in's assembly.
		/// coreSettings holds its static Instance, and all settings calls go through these two by
		/// reflection or dynamic.
		/// </summary>
		Type settings;
		object coreSettings;

		/// <summary>The plug-in's CoreSettings.</summary>
		public dynamic Settings { get { return coreSettings; } }

		public BackupFixture()
		{
			// The snapshot is taken before Prepare touches anything, so Dispose can put the files
			// back even when Prepare fails partway.
			kept = files.Select(f => File.Exists(f) ? File.ReadAllBytes(f) : null).ToArray();
			try
			{
				Prepare();
			}
			catch
			{
				// A constructor that throws leaves no instance for anyone to dispose. Cleanup
				// therefore runs here, and Dispose copes with the half-built state through its
				// null checks.
				Dispose();
				throw;
			}
		}

		void Prepare()
		{
			string server = Environment.GetEnvironmentVariable("WELMELIO_TEST_SERVER");
			Assert.False(string.IsNullOrEmpty(server), "WELMELIO_TEST_SERVER saknas");
			SettingsManager.LoginServer = server;
			// Plugins/ beside Welmelio.Common.dll, as without the registry value of an installation.
			SettingsManager.PluginPath = Path.GetDirectoryName(typeof(SettingsManager).Assembly.Location) + "/Plugins/";
			// Writes the login server and plug-in path into Settings.xml, which is one of the
			// files kept and put back.
			SettingsManager.Save();
			Communicator.GetHomeServer();

			Work = Path.Combine(Path.GetTempPath(), "alvera-" + Guid.NewGuid().ToString("N"));
			Dir = Path.Combine(Work, "data");
			Directory.CreateDirectory(Path.Combine(Dir, "sub"));
			// Seed 5 makes Big the same on every run.
			new Random(5).NextBytes(Big);
			File.WriteAllBytes(Path.Combine(Dir, "a.txt"), Old);
			File.WriteAllBytes(Path.Combine(Dir, "sub", "b.bin"), Big);
			// skip.tmp matches the exclude pattern passed at AddFolder below. It is still listed
			// locally but must never reach the server.
			File.WriteAllText(Path.Combine(Dir, "skip.tmp"), "tillfällig");

			Guid core = new Guid("{976B19AE-6D50-44c1-B2AA-C55C6957DD9C}");
			// Both lists are reloaded before the lookups. The monitor and GUI plug-ins are found
			// under the same GUID.
			PluginManager.ReloadMonitorPlugins();
			PluginManager.ReloadGUIPlugins();
			Monitor = PluginManager.GetMonitorPlugin(core);
			Gui = PluginManager.GetGUIPlugin(core);
			settings = Gui.GetType().Assembly.GetType("AlveRa.Settings.CoreSettings");
			coreSettings = settings.GetProperty("Instance").GetValue(null);
			AddFolder(Dir, @"^.*\.tmp$");

			// Run 0 backs up a.txt and sub/b.bin. ReportsTheCounts expects 2 new files, 2 new
			// folders, 1 filtered file and 0 failures from it.
			Synchronize();
			BeforeChange = DateTime.Now;
			// The pause of 1.1 s puts the rewrite more than a second after BeforeChange. Run 1
			// then reports a.txt as modified and adds no new files.
			Thread.Sleep(1100);
			File.WriteAllText(Path.Combine(Dir, "a.txt"), "andra versionen");
			Synchronize();
		}

		/// <summary>A local folder with its sub-folders, the patterns excluded.</summary>
		public void AddFolder(string dir, params string[] exclude)
		{
			// Enum.Parse with comma-separated names combines the two flags into one FolderOptions
			// value. The empty strings and null are passed on as they stand.
			Type options = Gui.GetType().Assembly.GetType("AlveRa.Settings.FolderOptions");
			settings.GetMethod("AddFolder").Invoke(coreSettings, new object[] {
				dir, Enum.Parse(options, "LocalFolder, IncludeSubDirs"), "", "", null, exclude.ToList() });
		}

		/// <summary>The plug-in's internal or private method name called on CoreSettings.</summary>
		public object Call(string name, params object[] args)
		{
			// Only non-public instance methods are searched. A public name is not found, so
			// GetMethod returns null and Invoke throws.
			return settings.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(coreSettings, args);
		}

		public void Synchronize()
		{
			XmlDocument resume = new XmlDocument();
			// Every run gets a fresh, empty resume document. The one-argument overload then
			// requires the run to report success.
			resume.LoadXml("<resume/>");
			Assert.True(Synchronize(resume));
		}

		/// <summary>A backup run with its report kept in Reports.</summary>
		public bool Synchronize(XmlDocument resume)
		{
			bool done = Monitor.Synchronize(resume);
			// The report is created after the run, and the monitor fills in its own section.
			// Reports index n therefore holds run n: the fixture's two runs are 0 and 1, and later
			// tests append after them.
			SynchReport report = SynchReportManager.Instance.CreateReport();
			Monitor.AddReportSection(report);
			XmlDocument doc = new XmlDocument();
			doc.AppendChild(report.GetXml(doc));
			Reports.Add(doc);
			return done;
		}

		public string Count(int run, string name)
		{
			// Takes the first result whose description equals name and returns its value as text.
			// For example, Count(1, "Modifierade filer") gives "1". A missing description leads to
			// a NullReferenceException.
			return Reports[run].SelectSingleNode("//result[description='" + name + "']/value").InnerText;
		}

		public void Dispose()
		{
			// coreSettings stays null when Prepare failed before the plug-in was loaded. Save runs
			// before the kept files are written back, so the kept bytes are what remains on disk.
			if (coreSettings != null)
			{
				settings.GetMethod("RemoveFolder").Invoke(coreSettings, new object[] { Dir });
				settings.GetMethod("Save").Invoke(coreSettings, null);
			}
			for (int i = 0; i < files.Length; i++)
			{
				if (kept[i] != null)
					File.WriteAllBytes(files[i], kept[i]);
				else
					File.Delete(files[i]);
			}
			// Work is null if Prepare failed before creating it. Deleting it also removes every
			// restore target the tests made under it.
			if (Work != null)
				Directory.Delete(Work, true);
		}
	}

	/// <summary>
	/// xUnit builds one BackupFixture for this class and runs the class's tests one after another.
	/// They all share its backups, its reports and its settings.
	/// </summary>
	public class AlveRaTests : IClassFixture<BackupFixture>
	{
		BackupFixture f;

		public AlveRaTests(BackupFixture fixture)
		{
			f = fixture;
		}

		TreeNodeDescriptor RemoteFolder(DateTime time, string name = null)
		{
			// The first call lists the remote root; the second lists the root's children. Single
			// picks the child named name, or the fixture's folder, and throws if there is no such
			// child or more than one.
			return f.Gui.GetRemoteFolders(time, f.Gui.GetRemoteFolders(time, null)[0]).Single(d => d.Name == (name ?? f.Dir));
		}

		string Restore(Func<bool> restore, Func<TreeView, bool> choose = null)
		{
			// Choose lets a test act on the restore dialog's tree. The restore itself must return
			// true, and the new target folder is returned for checking.
			TestUI ui = UI();
			ui.Choose = choose;
			Assert.True(restore());
			return ui.Target;
		}

		/// <summary>A new restore target, the answers given in turn to the restore's questions.</summary>
		TestUI UI(params string[] answers)
		{
			// Each target is a fresh folder under Work, so Dispose cleans it up. SetMainUI sends
			// the plug-in's questions to this TestUI, which answers them in the queued order.
			TestUI ui = new TestUI { Target = Path.Combine(f.Work, Guid.NewGuid().ToString("N")), Answers = new Queue<string>(answers) };
			Directory.CreateDirectory(ui.Target);
			f.Gui.SetMainUI(ui);
			return ui;
		}

		[Fact]
		public void ListsTheAddedLocalFolderAndItsFiles()
		{
			TreeNodeDescriptor folder = f.Gui.GetLocalFolders(f.Gui.GetLocalFolders(null)[0]).Single(d => d.Name == f.Dir);
			// skip.tmp is still listed on the local side, even though the backup leaves it out.
			Assert.Equal(new[] { "a.txt", "skip.tmp" }, f.Gui.GetLocalFiles(folder).Select(d => d.Name).OrderBy(n => n));
			Assert.Equal("sub", f.Gui.GetLocalFolders(folder).Single().Name);
		}

		[Fact]
		public void UploadsEncryptedAndLeavesOutTheExcludedType()
		{
			TreeNodeDescriptor folder = RemoteFolder(DateTime.Now);
			// Only a.txt exists remotely; skip.tmp was filtered.
			ListViewItemDescriptor file = f.Gui.GetRemoteFiles(DateTime.Now, folder).Single();
			Assert.Equal("a.txt", file.Name);
			Assert.Equal("sub", f.Gui.GetRemoteFolders(DateTime.Now, folder).Single().Name);
			string blob = Path.Combine(f.Work, "blob");
			// Downloads the stored blob for a.txt by its id. The blob must carry the
			// encrypted-data header.
			Communicator.GetFile(blob, file.FileID.Value, true, null);
			using (FileStream s = File.OpenRead(blob))
				Assert.True(CryptoHelperBase.IsEncryptedData(s));
		}

		[Fact]
		public void ReportsTheCounts()
		{
			Func<int, string, string> count = f.Count;
			// Run 0: new files, new folders, filtered files, failures. The next line checks run 1:
			// no new files and one modified.
			Assert.Equal(new[] { "2", "2", "1", "0" }, new[] { count(0, "Nya filer"), count(0, "Nya kataloger"), count(0, "Filtrerade individuella filer"), count(0, "Misslyckade synkroniseringar") });
			Assert.Equal(new[] { "0", "1" }, new[] { count(1, "Nya filer"), count(1, "Modifierade filer") });
		}

		[Fact]
		public void RestoresFilesAsOfATimeBeforeTheChange()
		{
			List<ListViewItemDescriptor> files = f.Gui.GetRemoteFiles(f.BeforeChange, RemoteFolder(f.BeforeChange));
			// The restore lists each file by its id on its own thread, where a server error would end the process.
			Communicator.GetFileList(f.BeforeChange, files[0].FileID);
			string target = Restore(() => f.Gui.RestoreFiles(f.BeforeChange, files));
			// Only the version from before the rewrite may come back.
			Assert.Equal(f.Old, File.ReadAllBytes(Path.Combine(target, "a.txt")));
		}

		[Fact]
		public void RestoresFoldersByteForByte()
		{
			TreeNodeDescriptor folder = RemoteFolder(DateTime.Now);
			// A restored folder lands under the target by its last name, data.
			string copy = Path.Combine(Restore(() => f.Gui.RestoreFolders(DateTime.Now, new List<TreeNodeDescriptor> { folder })), "data");
			Assert.Equal("andra versionen", File.ReadAllText(Path.Combine(copy, "a.txt")));
			Assert.Equal(f.Big, File.ReadAllBytes(Path.Combine(copy, "sub", "b.bin")));
			// The filtered file was never uploaded, so it cannot be restored.
			Assert.False(File.Exists(Path.Combine(copy, "skip.tmp")));
		}

		[Fact]
		public void RestoresASubFolderOpenedAndTickedInTheDialog()
		{
			// Asked for the backed-up folder, the user unticks it, opens it and ticks its sub-folder.
			string target = Restore(() => f.Gui.RestoreFolders(DateTime.Now, new List<TreeNodeDescriptor> { RemoteFolder(DateTime.Now) }), tree =>
			{
				// Looks for the fixture's folder under the local-folders node. False is returned
				// while that node, or its sub node after expansion, is missing; true is returned
				// once sub is ticked.
				TreeNode data = tree.Nodes.Cast<TreeNode>().Where(n => n.Text == "Lokala kataloger").Select(n => n.Nodes[f.Dir]).FirstOrDefault();
				if (data == null)
					return false;
				if (data.Checked)
					data.Checked = false;
				data.Expand();
				if (data.Nodes["sub"] == null)
					return false;
				data.Nodes["sub"].Checked = true;
				return true;
			});
			// Only sub appears at the top of the target, not data around it.
			Assert.Equal(new[] { Path.Combine(target, "sub") }, Directory.GetFileSystemEntries(target));
			Assert.Equal(f.Big, File.ReadAllBytes(Path.Combine(target, "sub", "b.bin")));
		}

		[Fact]
		public void RestoresASubFolderAskedForAsTheDialogOpensAndTicksIt()
		{
			// As from the server view or a search: the sub-folder itself is asked for.
			TreeNodeDescriptor sub = f.Gui.GetRemoteFolders(DateTime.Now, RemoteFolder(DateTime.Now)).Single();
			// No Choose callback is given: the dialog must tick the asked-for sub-folder by
			// itself.
			string target = Restore(() => f.Gui.RestoreFolders(DateTime.Now, new List<TreeNodeDescriptor> { sub }));
			Assert.Equal(new[] { Path.Combine(target, "sub") }, Directory.GetFileSystemEntries(target));
			Assert.Equal(f.Big, File.ReadAllBytes(Path.Combine(target, "sub", "b.bin")));
		}

		[Fact]
		public void AddsAFolderFromTheMenuRefusingAMissingOneAndRemovesIt()
		{
			// missing is never created, so the first Add must be refused with the message below.
			string missing = Path.Combine(f.Work, "saknas"), dir = Path.Combine(f.Work, "ny");
			Directory.CreateDirectory(dir);
			using (MainWindow w = new MainWindow())
			{
				w.Add(missing);
				Assert.Equal(new[] { "Felaktig sökväg: Vald katalog existerar inte" }, w.Messages);
				w.Add(dir);
				// The menu adds the folder with the same flags that AddFolder uses.
				Assert.Equal("LocalFolder, IncludeSubDirs", f.Settings.GetFolder(dir).Options.ToString());

				w.Remove("Lokala kataloger", dir);
				// Waits for the removal to reach the settings, then checks that the confirmation
				// question was the last message.
				w.Wait(() => f.Settings.GetFolder(dir) == null);
				Assert.Equal("Ta bort katalog: Är du säker på att du vill ta bort \"" + dir + "\"?", w.Messages.Last());
			}
		}

		[Fact]
		public void ExcludesAFolderAFileAndAFileTypeFromTheMenusAndTheBackup()
		{
			string dir = Path.Combine(f.Work, "exkl"), skip = Path.Combine(dir, "bort");
			Directory.CreateDirectory(skip);
			File.WriteAllBytes(Path.Combine(skip, "stor.bin"), new byte[5000]);
			foreach (string name in new[] { "kvar.txt", "ej.txt", "logg.log" })
				File.WriteAllText(Path.Combine(dir, name), name);
			try
			{
				using (MainWindow w = new MainWindow())
				{
					w.Add(dir);
					// Excluding bort removes exactly its 5000-byte stor.bin from the backup size.
					long size = f.Gui.GetBackupSize();
					w.Menu(w.Tree, w.Node("Lokala kataloger", dir, "bort").Bounds, "Exkludera katalog");
					Assert.Equal(size - 5000, f.Gui.GetBackupSize());
					w.Menu(w.Files, w.File("ej.txt", "Lokala kataloger", dir).Bounds, "Exkludera denna fil");
					// A file selected before the right-click does not take the clicked file's place.
					w.File("kvar.txt", "Lokala kataloger", dir).Selected = true;
					w.Menu(w.Files, w.File("logg.log", "Lokala kataloger", dir).Bounds, "Exkludera filer av denna typ");
				}
				string e = Regex.Escape(skip);
				// The patterns are checked in the order of the menu actions: the folder itself,
				// everything below it, the one file anchored in full, and the .log type. logg.log
				// excluded by type shows that the earlier selection of kvar.txt did not take the
				// clicked file's place.
				Assert.Equal(new[] { e + "$", e + "/.*$", "^" + Regex.Escape(Path.Combine(dir, "ej.txt")) + "$", @"^.*\.log$" }, (List<string>)f.Settings.GetFolder(dir).ExcludeList);

				f.Synchronize();
				TreeNodeDescriptor remote = RemoteFolder(DateTime.Now, dir);
				// After a run, only kvar.txt is on the server and no sub-folder is.
				Assert.Equal(new[] { "kvar.txt" }, f.Gui.GetRemoteFiles(DateTime.Now, remote).Select(d => d.Name));
				Assert.Empty(f.Gui.GetRemoteFolders(DateTime.Now, remote));
			}
			finally
			{
				// Removing the folder in finally keeps the shared settings as the other tests
				// expect them.
				f.Settings.RemoveFolder(dir);
			}
		}

		[Fact]
		public void RestoresAFolderToItsOwnPlace()
		{
			string dir = Path.Combine(f.Work, "egen");
			Directory.CreateDirectory(dir);
			File.WriteAllText(Path.Combine(dir, "c.txt"), "egen fil");
			f.AddFolder(dir);
			try
			{
				f.Synchronize();
				// The local folder is deleted after its backup. Ticking radioButton2 in the dialog
				// sends the restore back to the folder's own path, which must hold c.txt alone.
				Directory.Delete(dir, true);
				Restore(() => f.Gui.RestoreFolders(DateTime.Now, new List<TreeNodeDescriptor> { RemoteFolder(DateTime.Now, dir) }),
					tree => ((RadioButton)tree.FindForm().Controls["radioButton2"]).Checked = true);
				Assert.Equal(new[] { Path.Combine(dir, "c.txt") }, Directory.GetFileSystemEntries(dir));
			}
			finally
			{
				f.Settings.RemoveFolder(dir);
			}
		}

		[Fact]
		public void RestoresFilesRetryingAFailedOneUntilItIsSkippedOrEndingOnAFileListError()
		{
			// a.txt is a folder where the file is restored: Yes to overwrite, Retry after the error, then No.
			List<ListViewItemDescriptor> files = f.Gui.GetRemoteFiles(DateTime.Now, RemoteFolder(DateTime.Now));
			// The answers are consumed in the order the questions come: overwrite, error,
			// overwrite again.
			TestUI ui = UI("Ja", "Retry", "Nej");
			Directory.CreateDirectory(Path.Combine(ui.Target, "a.txt"));
			Assert.True(f.Gui.RestoreFiles(DateTime.Now, files));
			// Only the title before the first colon of each message is compared.
			Assert.Equal(new[] { "Skriva över?", "Fel vid återskapning", "Skriva över?" }, ui.Messages.Select(m => m.Substring(0, m.IndexOf(':'))));

			// A file the server does not know: its file list fails on the restore's own thread.
			ListViewItemDescriptor unknown = f.Gui.GetRemoteFiles(DateTime.Now, RemoteFolder(DateTime.Now)).Single();
			// An id the server does not know makes the file list fail. The restore answers false
			// after a single error message.
			unknown.FileID = 999999999;
			ui = UI("OK");
			Assert.False(f.Gui.RestoreFiles(DateTime.Now, new List<ListViewItemDescriptor> { unknown }));
			Assert.StartsWith("Fel vid återskapning: ", Assert.Single(ui.Messages));
		}

		[Fact]
		public void RestoresFoldersPastAFileInAFolderPlaceOnNoAndAbortsOnYes()
		{
			// The same conflict is run twice. "No" lets the folder restore go on and return true;
			// "Yes" makes it return false. Either way the file named sub is left untouched.
			foreach (string answer in new[] { "No", "Yes" })
			{
				TestUI ui = UI(answer);
				Directory.CreateDirectory(Path.Combine(ui.Target, "data"));
				File.WriteAllText(Path.Combine(ui.Target, "data", "sub"), "en fil");
				Assert.Equal(answer == "No", f.Gui.RestoreFolders(DateTime.Now, new List<TreeNodeDescriptor> { RemoteFolder(DateTime.Now) }));
				// The first 10 characters are exactly the title "Katalogfel".
				Assert.Equal("Katalogfel", Assert.Single(ui.Messages).Substring(0, 10));
				Assert.Equal("en fil", File.ReadAllText(Path.Combine(ui.Target, "data", "sub")));
			}
		}

		[Fact]
		public void CountsAndKeepsForRetryAChangedFileWhoseUploadFails()
		{
			// temp is saved so the finally block can put TempPath back.
			string dir = Path.Combine(f.Work, "ändras"), file = Path.Combine(dir, "x.txt"), temp = SettingsManager.TempPath;
			Directory.CreateDirectory(dir);
			File.WriteAllText(file, "ett");
			f.AddFolder(dir);
			try
			{
				f.Synchronize();
				// The pause makes the rewrite's time differ from the first upload's, so the next
				// run treats x.txt as changed.
				Thread.Sleep(1100);
				File.WriteAllText(file, "två");
				// A folder, not empty, takes the place of the upload's work file.
				SettingsManager.TempPath = f.Work + Path.DirectorySeparatorChar;
				// With TempPath at Work, a non-empty folder sits at the upload's work file path,
				// so the upload fails.
				Directory.CreateDirectory(Path.Combine(f.Work, "WelmelioWork.tmp", "upptagen"));
				XmlDocument resume = new XmlDocument();
				resume.LoadXml("<resume/>");
				Assert.False(f.Synchronize(resume));
				Assert.Equal("1", f.Count(f.Reports.Count - 1, "Misslyckade synkroniseringar"));
				// The failed file's path is left encoded in the resume document under
				// fileList/file for a later retry.
				Assert.Equal(file, StringCryptoHelper.DecodeString(resume.SelectSingleNode("/resume/fileList/file").InnerText));
			}
			finally
			{
				SettingsManager.TempPath = temp;
				f.Settings.RemoveFolder(dir);
			}
		}

		[Fact]
		public void KeepsTheGlobalIncludePatternsOverASaveAndALoad()
		{
			dynamic global = f.Call("GetGlobalSettings");
			// global is a settings object read through a non-public method and changed through
			// dynamic.
			global.IncludeList = new List<string> { @"^.*\.txt$" };
			try
			{
				f.Call("SetGlobalSettings", (object)global);
				// Read again as a process that has none yet.
				((dynamic)f.Call("GetGlobalSettings")).IncludeList = null;
				f.Call("LoadSettings");
				Assert.Equal(new[] { @"^.*\.txt$" }, (List<string>)((dynamic)f.Call("GetGlobalSettings")).IncludeList);
			}
			finally
			{
				// The global settings are read again and the include list is cleared, so other
				// tests run without it.
				global = f.Call("GetGlobalSettings");
				global.IncludeList = null;
				f.Call("SetGlobalSettings", (object)global);
			}
		}

		[Fact]
		public void SavesTheEnterpriseFoldersAddedBeforeAPathWithoutAColon()
		{
			string folder = @"C:\företag";
			EnterpriseConfig config = new EnterpriseConfig { redirectPath = SettingsManager.RedirectPath, paths = new List<string> { @"c:\företag", "utan kolon" } };
			try
			{
				// The path without a colon makes ApplyEnterpriseSettings throw
				// ArgumentOutOfRangeException. The folder before it must already be in AlveRa.xml,
				// encoded in its upper-case drive form, and InhibitSave must be false again.
				Assert.Throws<ArgumentOutOfRangeException>(() => f.Gui.ApplyEnterpriseSettings(config));
				Assert.Contains(StringCryptoHelper.EncodeString(folder), File.ReadAllText(SettingsManager.PluginDataPath + "AlveRa.xml"));
				Assert.False(f.Settings.InhibitSave);
			}
			finally
			{
				// Resets InhibitSave and removes the folder, then saves, so the shared settings
				// file loses the enterprise folder.
				f.Settings.InhibitSave = false;
				f.Settings.RemoveFolder(folder);
				f.Settings.Save();
			}
		}

		[Fact]
		public void LeavesTheFileMenusWithNoFileSelected()
		{
			using (MainWindow w = new MainWindow())
			{
				foreach (string item in new[] { "Exkludera denna fil", "Exkludera filer av denna typ" })
					w.Menu(w.Files, w.File("a.txt", "Lokala kataloger", f.Dir).Bounds, item, () => w.Files.SelectedItems.Clear());
				Assert.Empty(w.Messages);
			}
			Assert.Equal(new[] { @"^.*\.tmp$" }, (List<string>)f.Settings.GetFolder(f.Dir).ExcludeList);
		}
	}
}
