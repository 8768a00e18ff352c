using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
		public byte[] Old = Encoding.UTF8.GetBytes("första versionen"), Big = new byte[40000];
		public DateTime BeforeChange;
		public List<XmlDocument> Reports = new List<XmlDocument>();
		string[] files = { SettingsManager.DataPath + "Settings.xml", SettingsManager.PluginDataPath + "AlveRa.xml" };
		byte[][] kept;
		Type settings;
		object coreSettings;

		/// <summary>The plug-in's CoreSettings.</summary>
		public dynamic Settings { get { return coreSettings; } }

		public BackupFixture()
		{
			kept = files.Select(f => File.Exists(f) ? File.ReadAllBytes(f) : null).ToArray();
			try
			{
				Prepare();
			}
			catch
			{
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
			SettingsManager.Save();
			Communicator.GetHomeServer();

			Work = Path.Combine(Path.GetTempPath(), "alvera-" + Guid.NewGuid().ToString("N"));
			Dir = Path.Combine(Work, "data");
			Directory.CreateDirectory(Path.Combine(Dir, "sub"));
			new Random(5).NextBytes(Big);
			File.WriteAllBytes(Path.Combine(Dir, "a.txt"), Old);
			File.WriteAllBytes(Path.Combine(Dir, "sub", "b.bin"), Big);
			File.WriteAllText(Path.Combine(Dir, "skip.tmp"), "tillfällig");

			Guid core = new Guid("{976B19AE-6D50-44c1-B2AA-C55C6957DD9C}");
			PluginManager.ReloadMonitorPlugins();
			PluginManager.ReloadGUIPlugins();
			Monitor = PluginManager.GetMonitorPlugin(core);
			Gui = PluginManager.GetGUIPlugin(core);
			settings = Gui.GetType().Assembly.GetType("AlveRa.Settings.CoreSettings");
			coreSettings = settings.GetProperty("Instance").GetValue(null);
			Type options = Gui.GetType().Assembly.GetType("AlveRa.Settings.FolderOptions");
			settings.GetMethod("AddFolder").Invoke(coreSettings, new object[] {
				Dir, Enum.Parse(options, "LocalFolder, IncludeSubDirs"), "", "", null, new List<string> { @"^.*\.tmp$" } });

			Synchronize();
			BeforeChange = DateTime.Now;
			Thread.Sleep(1100);
			File.WriteAllText(Path.Combine(Dir, "a.txt"), "andra versionen");
			Synchronize();
		}

		public void Synchronize()
		{
			XmlDocument resume = new XmlDocument();
			resume.LoadXml("<resume/>");
			Assert.True(Monitor.Synchronize(resume));
			SynchReport report = SynchReportManager.Instance.CreateReport();
			Monitor.AddReportSection(report);
			XmlDocument doc = new XmlDocument();
			doc.AppendChild(report.GetXml(doc));
			Reports.Add(doc);
		}

		public void Dispose()
		{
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
			if (Work != null)
				Directory.Delete(Work, true);
		}
	}

	public class AlveRaTests : IClassFixture<BackupFixture>
	{
		BackupFixture f;

		public AlveRaTests(BackupFixture fixture)
		{
			f = fixture;
		}

		TreeNodeDescriptor RemoteFolder(DateTime time, string name = null)
		{
			return f.Gui.GetRemoteFolders(time, f.Gui.GetRemoteFolders(time, null)[0]).Single(d => d.Name == (name ?? f.Dir));
		}

		string Restore(Func<bool> restore, Func<TreeView, bool> choose = null)
		{
			TestUI ui = new TestUI { Target = Path.Combine(f.Work, Guid.NewGuid().ToString("N")), Choose = choose };
			Directory.CreateDirectory(ui.Target);
			f.Gui.SetMainUI(ui);
			Assert.True(restore());
			return ui.Target;
		}

		[Fact]
		public void ListsTheAddedLocalFolderAndItsFiles()
		{
			TreeNodeDescriptor folder = f.Gui.GetLocalFolders(f.Gui.GetLocalFolders(null)[0]).Single(d => d.Name == f.Dir);
			Assert.Equal(new[] { "a.txt", "skip.tmp" }, f.Gui.GetLocalFiles(folder).Select(d => d.Name).OrderBy(n => n));
			Assert.Equal("sub", f.Gui.GetLocalFolders(folder).Single().Name);
		}

		[Fact]
		public void UploadsEncryptedAndLeavesOutTheExcludedType()
		{
			TreeNodeDescriptor folder = RemoteFolder(DateTime.Now);
			ListViewItemDescriptor file = f.Gui.GetRemoteFiles(DateTime.Now, folder).Single();
			Assert.Equal("a.txt", file.Name);
			Assert.Equal("sub", f.Gui.GetRemoteFolders(DateTime.Now, folder).Single().Name);
			string blob = Path.Combine(f.Work, "blob");
			Communicator.GetFile(blob, file.FileID.Value, true, null);
			using (FileStream s = File.OpenRead(blob))
				Assert.True(CryptoHelperBase.IsEncryptedData(s));
		}

		[Fact]
		public void ReportsTheCounts()
		{
			Func<int, string, string> count = (run, name) => f.Reports[run].SelectSingleNode("//result[description='" + name + "']/value").InnerText;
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
			Assert.Equal(f.Old, File.ReadAllBytes(Path.Combine(target, "a.txt")));
		}

		[Fact]
		public void RestoresFoldersByteForByte()
		{
			TreeNodeDescriptor folder = RemoteFolder(DateTime.Now);
			string copy = Path.Combine(Restore(() => f.Gui.RestoreFolders(DateTime.Now, new List<TreeNodeDescriptor> { folder })), "data");
			Assert.Equal("andra versionen", File.ReadAllText(Path.Combine(copy, "a.txt")));
			Assert.Equal(f.Big, File.ReadAllBytes(Path.Combine(copy, "sub", "b.bin")));
			Assert.False(File.Exists(Path.Combine(copy, "skip.tmp")));
		}

		[Fact]
		public void RestoresASubFolderOpenedAndTickedInTheDialog()
		{
			// Asked for the backed-up folder, the user unticks it, opens it and ticks its sub-folder.
			string target = Restore(() => f.Gui.RestoreFolders(DateTime.Now, new List<TreeNodeDescriptor> { RemoteFolder(DateTime.Now) }), tree =>
			{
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
			Assert.Equal(new[] { Path.Combine(target, "sub") }, Directory.GetFileSystemEntries(target));
			Assert.Equal(f.Big, File.ReadAllBytes(Path.Combine(target, "sub", "b.bin")));
		}

		[Fact]
		public void RestoresASubFolderAskedForAsTheDialogOpensAndTicksIt()
		{
			// As from the server view or a search: the sub-folder itself is asked for.
			TreeNodeDescriptor sub = f.Gui.GetRemoteFolders(DateTime.Now, RemoteFolder(DateTime.Now)).Single();
			string target = Restore(() => f.Gui.RestoreFolders(DateTime.Now, new List<TreeNodeDescriptor> { sub }));
			Assert.Equal(new[] { Path.Combine(target, "sub") }, Directory.GetFileSystemEntries(target));
			Assert.Equal(f.Big, File.ReadAllBytes(Path.Combine(target, "sub", "b.bin")));
		}

		[Fact]
		public void AddsAFolderFromTheMenuRefusingAMissingOneAndRemovesIt()
		{
			string missing = Path.Combine(f.Work, "saknas"), dir = Path.Combine(f.Work, "ny");
			Directory.CreateDirectory(dir);
			using (MainWindow w = new MainWindow())
			{
				w.Add(missing);
				Assert.Equal(new[] { "Felaktig sökväg: Vald katalog existerar inte" }, w.Messages);
				w.Add(dir);
				Assert.Equal("LocalFolder, IncludeSubDirs", f.Settings.GetFolder(dir).Options.ToString());

				w.Remove("Lokala kataloger", dir);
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
					long size = f.Gui.GetBackupSize();
					w.Menu(w.Tree, w.Node("Lokala kataloger", dir, "bort").Bounds, "Exkludera katalog");
					Assert.Equal(size - 5000, f.Gui.GetBackupSize());
					w.Menu(w.Files, w.File("ej.txt", "Lokala kataloger", dir).Bounds, "Exkludera denna fil");
					// A file selected before the right-click does not take the clicked file's place.
					w.File("kvar.txt", "Lokala kataloger", dir).Selected = true;
					w.Menu(w.Files, w.File("logg.log", "Lokala kataloger", dir).Bounds, "Exkludera filer av denna typ");
				}
				string e = Regex.Escape(skip);
				Assert.Equal(new[] { e + "$", e + "/.*$", "^" + Regex.Escape(Path.Combine(dir, "ej.txt")) + "$", @"^.*\.log$" }, (List<string>)f.Settings.GetFolder(dir).ExcludeList);

				f.Synchronize();
				TreeNodeDescriptor remote = RemoteFolder(DateTime.Now, dir);
				Assert.Equal(new[] { "kvar.txt" }, f.Gui.GetRemoteFiles(DateTime.Now, remote).Select(d => d.Name));
				Assert.Empty(f.Gui.GetRemoteFolders(DateTime.Now, remote));
			}
			finally
			{
				f.Settings.RemoveFolder(dir);
			}
		}
	}
}
