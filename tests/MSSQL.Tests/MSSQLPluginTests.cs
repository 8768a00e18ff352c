using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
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
		static readonly Guid Id = new Guid("{16a6c13c-6841-4d8b-a19f-b367fec402be}");
		readonly string sql = Environment.GetEnvironmentVariable("WELMELIO_TEST_SQL");
		readonly string[] files = { SettingsManager.DataPath + "Settings.xml", SettingsManager.PluginDataPath + "mssqlexpressplugin.xml" };
		readonly byte[][] saved;
		readonly string loginServer = SettingsManager.LoginServer;
		readonly List<string> messages = new List<string>();
		Action<Form> onForm;
		IGUIPlugin gui;

		public MSSQLPluginTests()
		{
			string server = Environment.GetEnvironmentVariable("WELMELIO_TEST_SERVER");
			Assert.False(string.IsNullOrEmpty(server) || string.IsNullOrEmpty(sql), "WELMELIO_TEST_SERVER eller WELMELIO_TEST_SQL saknas");
			saved = files.Select(f => File.Exists(f) ? File.ReadAllBytes(f) : null).ToArray();
			SettingsManager.LoginServer = server;
			SettingsManager.Save();
			File.WriteAllText(files[1], "<conf />");
			// The add-on module is loaded only once paid: the stand-in's test-only control request.
			string b = Guid.NewGuid().ToString("N"), part = "--" + b + "\r\nContent-Disposition: form-data; name=";
			using (WebClient http = new WebClient())
			{
				http.Headers["Content-Type"] = "multipart/form-data; boundary=" + b;
				http.UploadString("https://" + server + "/", part + "\"request\"\r\n\r\nTestSetPaidPlugin\r\n" + part + "\"plugin\"\r\n\r\n" + Id.ToString("B") + "\r\n--" + b + "--\r\n");
			}
			PluginManager.ReloadGUIPlugins();
			gui = PluginManager.GetGUIPlugin(Id);
			gui.SetMainUI(this);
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

		[Fact]
		public void ConfigurationRefusesAWrongPasswordAndSavesATestedConnection()
		{
			List<string> shown = AddConnection("fel");
			Assert.Equal(new[] { "Anslutningen misslyckades" }, messages);
			Assert.Empty(shown);
			shown = AddConnection("Hemligt1");
			Assert.Equal(new[] { "Anslutningen misslyckades", "Anslutning lyckades" }, messages.Take(2));
			Assert.Contains("MSSQL@" + sql, shown);
			Assert.Contains("<item>MSSQL$" + sql.Replace('\\', '$') + "$sa$", File.ReadAllText(files[1]));
		}

		[Fact]
		public void BacksUpTheIncludedDatabaseAndRestoresItAsANewOne()
		{
			AddConnection("Hemligt1");
			TreeNodeDescriptor conn = gui.GetLocalFolders(null).Single(n => n.Name == "MSSQL@" + sql);
			TreeNodeDescriptor shop = gui.GetLocalFolders(conn).Single(n => n.Name == "Shop");
			TreeNodeDescriptor tables = gui.GetLocalFolders(shop).Single(n => n.Name == "Tabeller");
			Assert.Equal(new[] { "dbo.Customers", "dbo.Orders" }, gui.GetLocalFolders(tables).Select(n => n.Name).OrderBy(n => n));
			// What the database node's "Inkludera hela databasen" does, without its restart.
			object instance = shop.CustomData.GetType().GetField("instance").GetValue(shop.CustomData);
			instance.GetType().GetMethod("setBackupDataBase").Invoke(instance, new object[] { "Shop", true });
			Settings("save");
			Assert.Equal(0, (int)(gui.GetLocalFolders(conn).Single(n => n.Name == "Shop").DisplayOptions & DisplayOptions.BOLD));

			PluginManager.ReloadMonitorPlugins();
			IMonitorPlugin monitor = PluginManager.GetMonitorPlugin(Id);
			Assert.True(monitor.Synchronize(null));
			Assert.True(monitor.Synchronize(null));
			TreeNodeDescriptor remote = gui.GetRemoteFolders(DateTime.Now, gui.GetRemoteFolders(DateTime.Now, null).Single(n => n.Name == "MSSQL@" + sql)).Single(n => n.Name == "Shop");
			XmlNode root = Child(Communicator.GetFileList(DateTime.Now, null), Id.ToString("B"));
			XmlNode dir = Child(Communicator.GetFileList(DateTime.Now, ulong.Parse(root.Attributes["fileListId"].Value)), (string)remote.CustomData);
			List<string> sets = Communicator.GetFileList(DateTime.Now, ulong.Parse(dir.Attributes["fileListId"].Value))["filelist"].SelectNodes("file")
				.Cast<XmlNode>().Select(n => StringCryptoHelper.DecodeString(n.Attributes["name"].Value)).OrderBy(n => long.Parse(n.Split('#')[0])).ToList();
			Assert.Contains(sets, n => n.Contains("#F#filemanifest"));
			Assert.EndsWith("#D#filemanifest", sets.Last());

			string bak = Path.Combine(Path.GetTempPath(), "Shop-restored.bak");
			File.Delete(bak);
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
			Dictionary<string, string> dataFiles = new Dictionary<string, string>();
			using (SqlConnection c = new SqlConnection("Data Source=" + sql + ";User ID=sa;Password=Hemligt1"))
			{
				c.Open();
				using (SqlDataReader r = new SqlCommand("select * from master.sys.sysdatabases;", c).ExecuteReader())
					while (r.Read()) dataFiles[r["name"].ToString()] = r["filename"].ToString();
			}
			Assert.Equal(File.ReadAllBytes(dataFiles["Shop"]), File.ReadAllBytes(dataFiles["ShopKopia"]));
			File.Delete(bak);
		}

		/// <summary>
		/// Adds the stand-in's connection through the Tools menu's dialog: Lägg till, Testa and, when
		/// the test passes, Spara; returns the saved connections the dialog lists.
		/// </summary>
		List<string> AddConnection(string password)
		{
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
					if (save.Text == "Spara") save.PerformClick();
					listed = ((ListBox)Find(f, "lstConns")).Items.Cast<object>().Select(o => o.ToString()).ToList();
					f.Close();
				};
				f.ShowDialog();
			};
			gui.GetToolsMenus()[0].PerformClick();
			return listed;
		}

		void Settings(string method)
		{
			object settings = gui.GetType().GetMethod("getSettings").Invoke(gui, null);
			settings.GetType().GetMethod(method).Invoke(settings, null);
		}

		static Control Find(Form f, string name)
		{
			return f.Controls.Find(name, true).Single();
		}

		static XmlNode Child(XmlDocument list, string name)
		{
			return list["filelist"].SelectSingleNode("directory[@name='" + StringCryptoHelper.EncodeString(name) + "']");
		}

		public void Shutdown() { }
		public DialogResult ShowMessageBox(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
		{
			messages.Add(text);
			return buttons == MessageBoxButtons.YesNo ? DialogResult.Yes : DialogResult.OK;
		}
		public DialogResult ShowForm(Form dialog) { onForm(dialog); return dialog.DialogResult; }
		public DialogResult ShowDialog(CommonDialog dialog) { return DialogResult.Cancel; }
	}
}
