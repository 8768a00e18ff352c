/*
 * Tests the SQL Server backup plug-in through the interfaces the program uses, with the test class
 * acting as the plug-in's main window. Messages the plug-in shows are recorded in messages, and
 * forms it opens are handed to onForm, which each test sets to drive that form's controls. xUnit
 * builds a new instance per test, so the constructor saves the two settings files, points the
 * program at the backup server, empties the plug-in's configuration, unlocks the plug-in on the
 * server and reloads it; Dispose writes the files back. Private plug-in types and members are
 * reached by reflection, mostly through Call.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Welmelio.Common.Communication;
using Welmelio.Common.PluginSystem;
using Welmelio.Common.Presentation;
using Welmelio.Common.Security;
using Welmelio.Common.Settings;
using Xunit;

namespace MSSQLExpressPlugin.Tests
{
	/// <summary>
	/// The plug-in as PluginManager gives it to the GUI and the monitor, against the backup server
	/// stand-in (WELMELIO_TEST_SERVER, 127.0.0.1:PORT) and the SQL Server stand-in
	/// (WELMELIO_TEST_SQL, host\instance, login sa/Hemligt1, holding the database Shop with the
	/// tables Orders and Customers). Settings.xml and mssqlexpressplugin.xml are put back as they were.
	/// </summary>
	public class MSSQLPluginTests : IMainUI, IDisposable
	{
		/// <summary>
		/// Plug-in id; in braced form it also names the module's top directory on the server.
		/// </summary>
		static readonly Guid Id = new Guid("{16a6c13c-6841-4d8b-a19f-b367fec402be}");
		/// <summary>
		/// Server and instance as host\instance; it is split on the backslash wherever the two
		/// parts go into separate fields.
		/// </summary>
		readonly string sql = Environment.GetEnvironmentVariable("WELMELIO_TEST_SQL");
		readonly string[] files = { SettingsManager.DataPath + "Settings.xml", SettingsManager.PluginDataPath + "mssqlexpressplugin.xml" };
		/// <summary>
		/// One entry per path in files, null where the file did not exist, so Dispose deletes that
		/// file instead of writing it back.
		/// </summary>
		readonly byte[][] saved;
		/// <summary>
		/// Read when the instance is built, before the constructor changes it, so Dispose can set
		/// it back.
		/// </summary>
		readonly string loginServer = SettingsManager.LoginServer;
		readonly List<string> messages = new List<string>();
		/// <summary>
		/// Set by a test before anything that opens a form; ShowForm calls it with that form, and
		/// the form must be closed by the time it returns.
		/// </summary>
		Action<Form> onForm;
		IGUIPlugin gui;

		public MSSQLPluginTests()
		{
			string server = Environment.GetEnvironmentVariable("WELMELIO_TEST_SERVER");
			// Both variables must be set; otherwise every test fails here, in its constructor.
			Assert.False(string.IsNullOrEmpty(server) || string.IsNullOrEmpty(sql), "WELMELIO_TEST_SERVER eller WELMELIO_TEST_SQL saknas");
			saved = files.Select(f => File.Exists(f) ? File.ReadAllBytes(f) : null).ToArray();
			SettingsManager.LoginServer = server;
			SettingsManager.Save();
			// An empty configuration, so no connection saved by an earlier test is present.
			File.WriteAllText(files[1], "<conf />");
			// The add-on module is loaded only once paid: the stand-in's test-only control request.
			string b = Guid.NewGuid().ToString("N"), part = "--" + b + "\r\nContent-Disposition: form-data; name=";
			// A multipart/form-data body built by hand: each field opens with '--' and the
			// boundary, a Content-Disposition line and a blank line, and the body ends with the
			// boundary followed by '--'. The boundary is a fresh Guid, so it cannot occur in the
			// field values.
			using (WebClient http = new WebClient())
			{
				http.Headers["Content-Type"] = "multipart/form-data; boundary=" + b;
				http.UploadString("https://" + server + "/", part + "\"request\"\r\n\r\nTestSetPaidPlugin\r\n" + part + "\"plugin\"\r\n\r\n" + Id.ToString("B") + "\r\n--" + b + "--\r\n");
			}
			// The reload comes after the unlock request so the plug-in is loaded; setting this
			// object as its main window routes its dialogs and messages back to the test.
			PluginManager.ReloadGUIPlugins();
			gui = PluginManager.GetGUIPlugin(Id);
			gui.SetMainUI(this);
			// The plug-in's settings are read again from the file just replaced.
			Settings("reload");
			Communicator.GetHomeServer();
		}

		public void Dispose()
		{
			for (int i = 0; i < files.Length; i++)
			{
				if (saved[i] != null) File.WriteAllBytes(files[i], saved[i]); else File.Delete(files[i]);
			}
			SettingsManager.LoginServer = loginServer;
		}

		/// <summary>
		/// AddConnection saves only after a passing test, so the wrong password leaves one failure
		/// message and nothing saved. messages is not cleared between the two calls, hence the
		/// second call is checked by its first two entries.
		/// </summary>
		[Fact]
		public void ConfigurationRefusesAWrongPasswordAndSavesATestedConnection()
		{
			List<string> shown = AddConnection("fel");
			Assert.Equal(new[] { "Anslutningen misslyckades" }, messages);
			Assert.Empty(shown);
			shown = AddConnection("Hemligt1");
			Assert.Equal(new[] { "Anslutningen misslyckades", "Anslutning lyckades" }, messages.Take(2));
			Assert.Contains("MSSQL@" + sql, shown);
			// Saved item fields are joined by '$': for sql h\i the item starts MSSQL$h$i$sa$, with
			// the encrypted password after it, as the simulated-run test builds it.
			Assert.Contains("<item>MSSQL$" + sql.Replace('\\', '$') + "$sa$", File.ReadAllText(files[1]));
		}

		/// <summary>
		/// Two monitor runs back the database up twice. The sets are then reached on the server by
		/// walking the module's directory and then the connection's directory, which is named by
		/// the remote node's CustomData.
		/// </summary>
		[Fact]
		public void BacksUpTheIncludedDatabaseAndRestoresItAsANewOne()
		{
			AddConnection("Hemligt1");
			TreeNodeDescriptor conn = IncludeShop();
			Assert.Equal(0, (int)(gui.GetLocalFolders(conn).Single(n => n.Name == "Shop").DisplayOptions & DisplayOptions.BOLD));

			PluginManager.ReloadMonitorPlugins();
			IMonitorPlugin monitor = PluginManager.GetMonitorPlugin(Id);
			Assert.True(monitor.Synchronize(null));
			Assert.True(monitor.Synchronize(null));
			// The remote tree is walked as the GUI would: the connection node first, then Shop
			// under it.
			TreeNodeDescriptor remote = gui.GetRemoteFolders(DateTime.Now, gui.GetRemoteFolders(DateTime.Now, null).Single(n => n.Name == "MSSQL@" + sql)).Single(n => n.Name == "Shop");
			XmlNode root = Child(Communicator.GetFileList(DateTime.Now, null), Id.ToString("B"));
			XmlNode dir = Child(Communicator.GetFileList(DateTime.Now, ulong.Parse(root.Attributes["fileListId"].Value)), (string)remote.CustomData);
			// Names are decoded and sorted numerically by the part before the first '#', so 9#...
			// sorts before 10#..., which a string sort would not do; the last set must be a #D#
			// manifest, with at least one #F# manifest among the sets.
			List<string> sets = Communicator.GetFileList(DateTime.Now, ulong.Parse(dir.Attributes["fileListId"].Value))["filelist"].SelectNodes("file")
				.Cast<XmlNode>().Select(n => StringCryptoHelper.DecodeString(n.Attributes["name"].Value)).OrderBy(n => long.Parse(n.Split('#')[0])).ToList();
			Assert.Contains(sets, n => n.Contains("#F#filemanifest"));
			Assert.EndsWith("#D#filemanifest", sets.Last());

			// A fixed path in the temp folder, deleted before and after, so the size check only
			// sees this restore's file.
			string bak = Path.Combine(Path.GetTempPath(), "Shop-restored.bak");
			File.Delete(bak);
			// The restore form gets both targets, a backup file and a new database ShopKopia, and
			// must close with OK.
			onForm = f =>
			{
				f.Shown += delegate
				{
					((CheckBox)Find(f, "chkFile")).Checked = ((CheckBox)Find(f, "chkDatabase")).Checked = true;
					Find(f, "txtFile").Text = bak;
					Find(f, "txtDatabase").Text = "ShopKopia";
					((Button)Find(f, "btnRestore")).PerformClick();
				};
				Assert.Equal(DialogResult.OK, f.ShowDialog());
			};
			gui.RestoreFolders(DateTime.Now, new List<TreeNodeDescriptor> { remote });
			Assert.True(new FileInfo(bak).Length > 0);
			Dictionary<string, string> dataFiles = DataFiles();
			// sysdatabases gives each database's data file; the copy's file must match Shop's byte
			// for byte.
			Assert.Equal(File.ReadAllBytes(dataFiles["Shop"]), File.ReadAllBytes(dataFiles["ShopKopia"]));
			File.Delete(bak);

			// A target in a folder that does not exist: the restore ends, the program goes on.
			FieldInfo current = gui.GetType().Assembly.GetType("MSSQLExpressPlugin.RestoreMananger").GetField("currentRM", BindingFlags.Static | BindingFlags.NonPublic);
			Assert.True(SpinWait.SpinUntil(() => current.GetValue(null) == null, 5000));
			// A folder named by a fresh Guid that is never created.
			string missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "Shop.bak");
			onForm = f =>
			{
				f.Shown += delegate
				{
					((CheckBox)Find(f, "chkFile")).Checked = true;
					Find(f, "txtFile").Text = missing;
					((Button)Find(f, "btnRestore")).PerformClick();
				};
				Assert.Equal(DialogResult.OK, f.ShowDialog());
			};
			gui.RestoreFolders(DateTime.Now, new List<TreeNodeDescriptor> { remote });
			Assert.True(SpinWait.SpinUntil(() => current.GetValue(null) == null, 5000));
			Assert.False(File.Exists(missing));
		}

		/// <summary>
		/// A simulated run, Synchronize with true, must leave the server's file list unchanged; a
		/// real run then stores a new manifest.
		/// </summary>
		[Fact]
		public void SimulatedRunChangesNothingOnTheServerAndAServerThatCannotListKeepsItsBackups()
		{
			AddConnection("Hemligt1");
			IncludeShop();
			PluginManager.ReloadMonitorPlugins();
			IMonitorPlugin monitor = PluginManager.GetMonitorPlugin(Id);
			List<string> before = ServerFiles();
			Assert.True(monitor.Synchronize(null, true));
			Assert.Equal(before, ServerFiles());
			Assert.True(monitor.Synchronize(null));
			List<string> stored = ServerFiles();
			Assert.Contains(stored, n => n.EndsWith("#filemanifest") && !before.Contains(n));
			// The same server refusing the sign-in cannot list its databases; their backups stay.
			object settings = gui.GetType().GetMethod("getSettings").Invoke(gui, null);
			List<string> connections = (List<string>)settings.GetType().GetMethod("getList").Invoke(settings, new object[] { "Connections" });
			connections[0] = "MSSQL$" + sql.Replace('\\', '$') + "$sa$" + StringCryptoHelper.EncryptString(SettingsManager.Crypto, "fel");
			Settings("save");
			Assert.True(monitor.Synchronize(null));
			Assert.Equal(stored, ServerFiles());
		}

		[Fact]
		public void RestoreWithoutABackupOnTheServerIsReportedAndEnds()
		{
			// GetDefaultRoot gives the plug-in's directory on the server; a directory with an
			// encoded name is made in it, holding nothing.
			ulong root = (ulong)Call(gui, "GetDefaultRoot");
			string empty = "tom " + Guid.NewGuid().ToString("N");
			Communicator.CreateDirectory(StringCryptoHelper.EncodeString(empty), root);
			FieldInfo current = gui.GetType().Assembly.GetType("MSSQLExpressPlugin.RestoreMananger").GetField("currentRM", BindingFlags.Static | BindingFlags.NonPublic);
			// A directory with no file manifest, and one that does not exist.
			foreach (string name in new[] { empty, "saknas " + Guid.NewGuid().ToString("N") })
			{
				messages.Clear();
				onForm = f =>
				{
					// If the plug-in's form never closes itself, a 20 s Windows Forms timer closes
					// it so ShowDialog returns; the timer ticks inside this thread's modal loop.
					System.Windows.Forms.Timer timeout = new System.Windows.Forms.Timer { Interval = 20000 };
					timeout.Tick += delegate { timeout.Stop(); f.Close(); };
					timeout.Start();
					f.ShowDialog();
					timeout.Stop();
				};
				// A bare node whose CustomData is the directory name; each pass must show exactly
				// the one message and end the restore within 5 s.
				gui.RestoreFolders(DateTime.Now, new List<TreeNodeDescriptor> { new TreeNodeDescriptor { CustomData = name } });
				Assert.Equal(new[] { "Säkerhetskopian kunde inte hämtas från servern." }, messages);
				Assert.True(SpinWait.SpinUntil(() => current.GetValue(null) == null, 5000), "återställningen avslutades inte");
			}
		}

		[Fact]
		public void ConnectorConnectsAfterAFailedFirstAttemptSizesADataFileOver2GBAndKeepsLongDefinitionsWhole()
		{
			// MSSQLConnector is created by reflection and given the server and instance taken from
			// sql.
			object connector = Activator.CreateInstance(gui.GetType().Assembly.GetType("MSSQLExpressPlugin.MSSQLConnector"));
			Call(connector, "setHostname", sql.Split('\\')[0]);
			Call(connector, "setConnector", sql.Split('\\')[1]);
			Call(connector, "setUsername", "sa");
			Call(connector, "setPassword", "fel");
			// A wrong password must fail without spoiling the next attempt, made with the right
			// one.
			Assert.False((bool)Call(connector, "CheckDBConnection"));
			Call(connector, "setPassword", "Hemligt1");
			Assert.True((bool)Call(connector, "CheckDBConnection"));
			string mdf = DataFiles()["Shop"];
			byte[] saved = File.ReadAllBytes(mdf);
			try
			{
				// Writing the saved bytes back in the finally also undoes this growth, since
				// WriteAllBytes replaces the whole file.
				using (FileStream fs = File.Open(mdf, FileMode.Open, FileAccess.Write)) fs.SetLength(3L << 30);
				// 3L << 30 is 3 × 2^30 = 3221225472 bytes, and the expected size is half again,
				// 4831838208. That is past int's range, so the size comes back as a long.
				Assert.Equal((3L << 30) * 3 / 2, (long)Call(connector, "GetBackupSize", "Shop"));
				// A procedure and a view of 5000 characters, put in the stand-in's data file.
				Dictionary<string, string> definitions = new Dictionary<string, string>
				{
					{ "PROCEDURES", "CREATE PROCEDURE [dbo].[LangProc] AS SELECT '" + new string('p', 5000) + "'" },
					{ "VIEWS", "CREATE VIEW [dbo].[LangVy] AS SELECT '" + new string('v', 5000) + "' AS v" }
				};
				// The data file is read as UTF-8 text and an entry is put first in its routines
				// and views lists; each definition is over 5000 characters long.
				File.WriteAllText(mdf, Encoding.UTF8.GetString(saved)
					.Replace("\"routines\": [", "\"routines\": [{\"definition\": \"" + definitions["PROCEDURES"] + "\", \"name\": \"LangProc\", \"schema\": \"dbo\", \"type\": \"PROCEDURE\"},")
					.Replace("\"views\": [", "\"views\": [{\"definition\": \"" + definitions["VIEWS"] + "\", \"name\": \"LangVy\", \"schema\": \"dbo\"},"));
				Type capabilities = gui.GetType().Assembly.GetType("MSSQLExpressPlugin.DatabaseCapabilities");
				foreach (KeyValuePair<string, string> definition in definitions)
				{
					// The entry type comes from parsing PROCEDURES or VIEWS into the plug-in's
					// DatabaseCapabilities enum; the single entry whose name starts with dbo.Lang
					// is the one just added.
					object entry = ((System.Collections.IEnumerable)Call(connector, "listEntriesByType", "Shop", Enum.Parse(capabilities, definition.Key))).Cast<object>()
						.Single(e => ((string)e.GetType().GetField("name").GetValue(e)).StartsWith("dbo.Lang"));
					// The definition must come back whole, character for character.
					Assert.Equal(definition.Value, Call(connector, "backupDefinition", entry));
				}
			}
			finally
			{
				File.WriteAllBytes(mdf, saved);
				// Dispose is reached through Call because the connector is held as object.
				Call(connector, "Dispose");
			}
		}

		[Fact]
		public void UploadedBlockCarriesItsChecksumAsTwoHexDigitsPerByte()
		{
			ulong root = (ulong)Call(gui, "GetDefaultRoot");
			MD5 md5 = MD5.Create();
			// Data whose checksum has a byte below 0x10.
			byte[] data = Enumerable.Range(0, 100).Select(i => Encoding.UTF8.GetBytes("block " + i)).First(d => md5.ComputeHash(d).Any(b => b < 0x10));
			string name = "block " + Guid.NewGuid().ToString("N");
			// The overload is picked by its exact parameter types, and the length is passed as
			// long to fit it.
			gui.GetType().Assembly.GetType("MSSQLExpressPlugin.CommHelper").GetMethod("putDataAsFile", new[] { typeof(ulong), typeof(string), typeof(byte[]), typeof(long) })
				.Invoke(null, new object[] { root, name, data, (long)data.Length });
			XmlNode file = Communicator.GetFileList(DateTime.Now, root)["filelist"].SelectSingleNode("file[@name='" + StringCryptoHelper.EncodeString(name) + "']");
			// The entry is deleted before the comparison, so the server is left clean even when
			// the assertion fails.
			Communicator.DeleteEntry(ulong.Parse(file.Attributes["fileListId"].Value));
			Assert.Equal(string.Concat(md5.ComputeHash(data).Select(b => b.ToString("x2"))), file.Attributes["checksum"].Value);
		}

		[Fact]
		public void BlockSynchFindsBlocksAfterAShiftedMatchAndRestoresEachFromItsOwnManifest()
		{
			Type incremator = gui.GetType().Assembly.GetType("MSSQLExpressPlugin.BlockSynch.Incremator");
			string dir = Path.Combine(Path.GetTempPath(), "blocksynch-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			// A fixed seed gives the same blocks on every run.
			Random random = new Random(7);
			Func<int, byte[]> bytes = n => { byte[] b = new byte[n]; random.NextBytes(b); return b; };
			// Each block is 32768 bytes. The third backup below holds 3 new bytes, X, 5 new bytes
			// and X again, 65544 bytes in all; with A's manifest loaded both copies of X are
			// found, which leaves 3 + 5 = 8 bytes in its data file.
			byte[] x = bytes(32768), y = bytes(32768), z = bytes(32768);
			try
			{
				// Two full sets: A holds Y and X, B holds X and Z, so X lies at another offset in each.
				string[] a = Backup(incremator, dir, y.Concat(x)), b = Backup(incremator, dir, x.Concat(z));
				// A match three bytes in, then X again five bytes on: only the eight new bytes are stored.
				Assert.Equal(8, new FileInfo(Backup(incremator, dir, bytes(3).Concat(x).Concat(bytes(5)).Concat(x), new[] { a[0], a[2], null })[1]).Length);
				// A root file of A and B loaded after A alone still indexes B's blocks.
				XmlDocument merged = new XmlDocument();
				// Both manifests' root elements go under one root element, so a single file
				// indexes A and B. With A loaded first and this file second, Z is found as one of
				// B's blocks and nothing is stored.
				merged.AppendChild(merged.CreateElement("root"));
				foreach (string[] set in new[] { a, b })
				{
					XmlDocument manifest = new XmlDocument();
					manifest.Load(set[2]);
					merged.DocumentElement.AppendChild(merged.ImportNode(manifest.DocumentElement, true));
				}
				merged.Save(Path.Combine(dir, "root.xml"));
				Assert.Equal(0, new FileInfo(Backup(incremator, dir, z, new[] { a[0], a[2], null }, new[] { null, Path.Combine(dir, "root.xml"), null })[1]).Length);
				// B's file rebuilt with A loaded first, whose X comes first in the index.
				object restore = Activator.CreateInstance(incremator);
				Call(restore, "newRestore", dir + "\\");
				Call(restore, "loadBlockManifest", a[0], a[2], a[1]);
				Call(restore, "loadBlockManifest", b[0], b[2], b[1]);
				XmlDocument files = new XmlDocument();
				files.LoadXml(b[3]);
				Call(restore, "restoreBlocks", files["files"]["file"], Path.Combine(dir, "restored"), null);
				Call(restore, "Close");
				Assert.Equal(x.Concat(z), File.ReadAllBytes(Path.Combine(dir, "restored")));
			}
			finally
			{
				// Removes every data and manifest file the backups wrote.
				Directory.Delete(dir, true);
			}
		}

		/// <summary>
		/// Backs data up into dir through the plug-in's block syncher, after loading the given block
		/// manifests (id, manifest file, data file); returns the set's id, data file, block manifest
		/// file and file manifest.
		/// </summary>
		static string[] Backup(Type incremator, string dir, IEnumerable<byte> data, params string[][] loads)
		{
			// Each call makes a new syncher; newBackup returns the path of the new set's data
			// file.
			object backup = Activator.CreateInstance(incremator);
			string bin = (string)Call(backup, "newBackup", dir + "\\");
			// The manifests are loaded before addFile, so the new data is matched against their
			// blocks.
			foreach (string[] load in loads) Call(backup, "loadBlockManifest", load[0], load[1], load[2]);
			string file = Path.Combine(dir, "data");
			// Every backup writes its input to the same file name in dir, overwriting the previous
			// one; the set's own data file is bin.
			File.WriteAllBytes(file, data.ToArray());
			Call(backup, "addFile", file);
			XmlDocument files = new XmlDocument();
			XmlElement element = (XmlElement)files.AppendChild(files.CreateElement("files")).AppendChild(files.CreateElement("file"));
			// The file's entry is written into this element, and the outer XML is returned as the
			// fourth value for restoreBlocks.
			Call(backup, "extractAndClearFileManifest", element);
			Call(backup, "saveManifest");
			return new[] { (string)Call(backup, "getId"), bin, (string)incremator.GetProperty("manifestfile").GetValue(backup), files.OuterXml };
		}

		/// <summary>
		/// Calls the method of that name whose parameters take the arguments (null fits any).
		/// </summary>
		static object Call(object target, string name, params object[] args)
		{
			// Looks through public and private instance methods. A method fits when its name and
			// parameter count match and each non-null argument is an instance of its parameter's
			// type; a boxed int does not fit a long parameter, so callers cast. Single throws when
			// no method, or more than one, fits.
			return target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
				.Single(m => m.Name == name && m.GetParameters().Length == args.Length
					&& m.GetParameters().Zip(args, (p, a) => a == null || p.ParameterType.IsInstanceOfType(a)).All(ok => ok))
				.Invoke(target, args);
		}

		/// <summary>
		/// Ticks "Inkludera hela databasen" for Shop as its node does, without the restart, and
		/// saves; returns the connection's node.
		/// </summary>
		TreeNodeDescriptor IncludeShop()
		{
			// Walks the connection, Shop and its Tabeller node through GetLocalFolders, checking
			// that the two tables are listed before anything is changed.
			TreeNodeDescriptor conn = gui.GetLocalFolders(null).Single(n => n.Name == "MSSQL@" + sql);
			TreeNodeDescriptor shop = gui.GetLocalFolders(conn).Single(n => n.Name == "Shop");
			TreeNodeDescriptor tables = gui.GetLocalFolders(shop).Single(n => n.Name == "Tabeller");
			Assert.Equal(new[] { "dbo.Customers", "dbo.Orders" }, gui.GetLocalFolders(tables).Select(n => n.Name).OrderBy(n => n));
			// The node's CustomData has a public field named instance, reached by reflection;
			// setBackupDataBase is called for Shop with true, and save writes the choice to the
			// plug-in's file.
			object instance = shop.CustomData.GetType().GetField("instance").GetValue(shop.CustomData);
			instance.GetType().GetMethod("setBackupDataBase").Invoke(instance, new object[] { "Shop", true });
			Settings("save");
			return conn;
		}

		/// <summary>
		/// "directory/file" for every file the module keeps on the server.
		/// </summary>
		static List<string> ServerFiles()
		{
			// Before the module's first backup there is no top directory on the server, and the
			// list comes back empty.
			List<string> names = new List<string>();
			XmlNode root = Child(Communicator.GetFileList(DateTime.Now, null), Id.ToString("B"));
			if (root == null) return names;
			// Two levels are read: the directories under the module's top directory, and the files
			// in each; names are decoded from their stored form.
			foreach (XmlNode dir in Communicator.GetFileList(DateTime.Now, ulong.Parse(root.Attributes["fileListId"].Value))["filelist"].SelectNodes("directory"))
				foreach (XmlNode file in Communicator.GetFileList(DateTime.Now, ulong.Parse(dir.Attributes["fileListId"].Value))["filelist"].SelectNodes("file"))
					names.Add(StringCryptoHelper.DecodeString(dir.Attributes["name"].Value) + "/" + StringCryptoHelper.DecodeString(file.Attributes["name"].Value));
			return names;
		}

		/// <summary>
		/// Maps each database name to its data file path, read from master.sys.sysdatabases over a
		/// separate connection to the same server.
		/// </summary>
		Dictionary<string, string> DataFiles()
		{
			Dictionary<string, string> dataFiles = new Dictionary<string, string>();
			using (SqlConnection c = new SqlConnection("Data Source=" + sql + ";User ID=sa;Password=Hemligt1"))
			{
				c.Open();
				using (SqlDataReader r = new SqlCommand("select * from master.sys.sysdatabases;", c).ExecuteReader())
					while (r.Read()) dataFiles[r["name"].ToString()] = r["filename"].ToString();
			}
			return dataFiles;
		}

		/// <summary>
		/// Adds the stand-in's connection through the Tools menu's dialog: Lägg till, Testa and, when
		/// the test passes, Spara; returns the saved connections the dialog lists.
		/// </summary>
		List<string> AddConnection(string password)
		{
			// Set by the form callback; it stays null if the Tools menu never opens the form.
			List<string> listed = null;
			onForm = f =>
			{
				f.Shown += delegate
				{
					((Button)Find(f, "btnAdd")).PerformClick();
					Find(f, "txtHostname").Text = sql.Split('\\')[0];
					Find(f, "txtInstance").Text = sql.Split('\\')[1];
					Find(f, "txtUsername").Text = "sa";
					Find(f, "txtPassword").Text = password;
					Button save = (Button)Find(f, "btnSave");
					save.PerformClick();
					// The first click tests the connection, and only a passing test makes the
					// button read Spara; the second click then saves. With a wrong password
					// nothing is saved.
					if (save.Text == "Spara") save.PerformClick();
					listed = ((ListBox)Find(f, "lstConns")).Items.Cast<object>().Select(o => o.ToString()).ToList();
					f.Close();
				};
				f.ShowDialog();
			};
			// The first Tools menu item opens the connections form through ShowForm, which runs
			// onForm; listed is read once PerformClick returns.
			gui.GetToolsMenus()[0].PerformClick();
			return listed;
		}

		/// <summary>
		/// Calls a parameterless method by name, such as reload or save, on the object that
		/// getSettings returns.
		/// </summary>
		void Settings(string method)
		{
			object settings = gui.GetType().GetMethod("getSettings").Invoke(gui, null);
			settings.GetType().GetMethod(method).Invoke(settings, null);
		}

		static Control Find(Form f, string name)
		{
			return f.Controls.Find(name, true).Single();
		}

		/// <summary>
		/// Matches the directory by its encoded name; returns null when no such directory exists.
		/// </summary>
		static XmlNode Child(XmlDocument list, string name)
		{
			return list["filelist"].SelectSingleNode("directory[@name='" + StringCryptoHelper.EncodeString(name) + "']");
		}

		public void Shutdown() { }
		/// <summary>
		/// Records the text and answers Yes to a Yes/No question and OK to anything else, so the
		/// plug-in always takes the affirmative path.
		/// </summary>
		public DialogResult ShowMessageBox(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
		{
			messages.Add(text);
			return buttons == MessageBoxButtons.YesNo ? DialogResult.Yes : DialogResult.OK;
		}
		/// <summary>
		/// Runs the test's callback, which shows and drives the form, and returns the result the
		/// form closed with.
		/// </summary>
		public DialogResult ShowForm(Form dialog) { onForm(dialog); return dialog.DialogResult; }
		/// <summary>
		/// File and folder pickers are never shown; Cancel is always returned.
		/// </summary>
		public DialogResult ShowDialog(CommonDialog dialog) { return DialogResult.Cancel; }
	}
}
