/*
 * Tests the backup monitor end to end against a live server and the status files it writes on
 * disk. The class fixture first copies the bytes of every data file a run can touch. It then saves
 * a manual schedule and points the module's settings at a fresh temporary folder. Tests judge each
 * run by three things: the lastSynch ticks and status in Monitor.xml, the last report in
 * SynchReports.xml, and the server's file list. Dispose writes every copied file back, or deletes
 * it if it did not exist before.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using System.Threading;
using System.Xml;
using Common.Tests;
using Welmelio.Common.Security;
using Welmelio.Common.Settings;
using Welmelio.IPC;
using Xunit;

namespace Monitor.Tests
{
	/// <summary>
	/// A folder of its own in the core module (Plugins/AlveRa.dll, loaded by PluginManager), the
	/// backup server stand-in at WELMELIO_TEST_SERVER and a manual schedule. The files under
	/// DataPath that the runs write are put back afterwards.
	/// </summary>
	public class MonitorFixture : IDisposable
	{
		/// <summary>
		/// The module id: it names the resume file, and, in braces, it is the module id given to
		/// the monitor and the name of the module's root directory on the server.
		/// </summary>
		public const string Core = "976b19ae-6d50-44c1-b2aa-c55c6957dd9c";
		/// <summary>
		/// The resume file lists the files a run failed on; a later run retries only those and then
		/// removes it.
		/// </summary>
		public static readonly string Data = SettingsManager.DataPath, Resume = SettingsManager.PluginDataPath + "resume_" + Core + ".xml";
		public string Dir = Path.Combine(Path.GetTempPath(), "monitor-" + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// Every file a run or this fixture writes, so that Dispose can put each one back.
		/// </summary>
		string[] files = { Data + "Settings.xml", Data + "Monitor.xml", Data + "SynchReports.xml", Data + "credentials.xml",
			SettingsManager.PluginDataPath + "AlveRa.xml", Resume };
		/// <summary>
		/// Parallel to files by index; a null entry means the file was absent, so Dispose deletes
		/// it instead of restoring it.
		/// </summary>
		byte[][] kept;

		public MonitorFixture()
		{
			// The snapshot must come before Save below, or the saved settings would be taken for
			// the original ones.
			kept = files.Select(f => File.Exists(f) ? File.ReadAllBytes(f) : null).ToArray();
			SettingsManager.LoginServer = Environment.GetEnvironmentVariable("WELMELIO_TEST_SERVER");
			SettingsManager.PluginPath = Path.GetDirectoryName(typeof(SettingsManager).Assembly.Location) + "/Plugins/";
			SettingsManager.SetUpdateManual();
			// Saved to disk because monitors started as separate processes read the schedule from
			// Settings.xml.
			SettingsManager.Save();
			// Clears a leftover resume file so the first run does not begin with pending retries.
			File.Delete(Resume);
			Directory.CreateDirectory(Dir);
			File.WriteAllText(Path.Combine(Dir, "a.txt"), "första");
			// The folder path is stored encoded, the same encoding RemoteFile applies to the names
			// it looks up.
			File.WriteAllText(SettingsManager.PluginDataPath + "AlveRa.xml", "<settings><version>1.5</version><folder includeSubDirs=\"True\"><path>" +
				StringCryptoHelper.EncodeString(Dir) + "</path></folder><globalExcludes /></settings>");
		}

		public void Dispose()
		{
			for (int i = 0; i < files.Length; i++)
			{
				if (kept[i] != null) File.WriteAllBytes(files[i], kept[i]);
				else File.Delete(files[i]);
			}
			// Recursive, because tests add their own files to the folder.
			Directory.Delete(Dir, true);
		}
	}

	/// <summary>
	/// xUnit builds one fixture for the whole class, so every test shares the same folder and its
	/// growing set of files.
	/// </summary>
	public class MonitorTests : IClassFixture<MonitorFixture>
	{
		const string Core = MonitorFixture.Core;
		static readonly string Data = MonitorFixture.Data, Resume = MonitorFixture.Resume;
		string dir;

		public MonitorTests(MonitorFixture fixture)
		{
			dir = fixture.Dir;
		}

		static XmlDocument Load(string path)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(path);
			return doc;
		}

		/// <summary>
		/// Looks at the last report's section named 'Filhantering'; returns null when the path
		/// matches nothing, which lets Assert.Null check that a run logged no error.
		/// </summary>
		static string LastReport(string xpath)
		{
			XmlNode node = Load(Data + "SynchReports.xml").SelectSingleNode("/reportList/report[last()]/section[name='Filhantering']/" + xpath);
			return node == null ? null : node.InnerText;
		}

		static long LastSynch()
		{
			// Throws if Monitor.xml is cut off mid-write; the polling loop below catches that
			// XmlException.
			return long.Parse(Load(Data + "Monitor.xml").SelectSingleNode("//lastSynch").InnerText);
		}

		/// <summary>
		/// Tests pass DateTime.UtcNow.Ticks read at their start, so a larger lastSynch shows that a
		/// run ended after the test began.
		/// </summary>
		static void AssertIdleAfter(long ticks)
		{
			Assert.Equal("idle", Load(Data + "Monitor.xml").SelectSingleNode("//status").InnerText);
			Assert.True(LastSynch() > ticks);
		}

		/// <summary>A file as the file module stores it on the server: in the module's root, under its folder's full path.</summary>
		static XmlNode RemoteFile(string folder, string name)
		{
			// Called before any GetFileList call.
			Welmelio.Common.Communication.Communicator.GetHomeServer();
			// A null parent lists the server's root.
			Func<ulong?, XmlDocument> list = parent => Welmelio.Common.Communication.Communicator.GetFileList(DateTime.Now, parent);
			ulong? id = null;
			// Walks down two levels: the braced module id, then the folder's full local path as
			// one name. A missing directory makes SelectSingleNode return null, and reading .Value
			// then throws.
			foreach (string part in new[] { "{" + Core + "}", folder })
				id = ulong.Parse(list(id).SelectSingleNode("/filelist/directory[@name='" + StringCryptoHelper.EncodeString(part) + "']/@fileListId").Value);
			// Null when the file is not listed.
			return list(id).SelectSingleNode("/filelist/file[@name='" + StringCryptoHelper.EncodeString(name) + "']");
		}

		[Fact]
		public void OneModuleRunReportsUnreadableFileAndRetriesIt()
		{
			long before = DateTime.UtcNow.Ticks;
			File.WriteAllText(Path.Combine(dir, "locked.txt"), "låst");
			// Held open without sharing, the file cannot be read by the backup.
			using (new FileStream(Path.Combine(dir, "locked.txt"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
			{
				// Start returns only after the run, so the file stays locked for the whole run and
				// is released afterwards.
				new Welmelio.Monitor { CommandLine = true, SingleModule = "{" + Core + "}" }.Start();
			}
			AssertIdleAfter(before);
			Assert.Contains("locked.txt", LastReport("details/error/details"));
			// The resume file holds each failed file's name in encoded form.
			Assert.Contains("locked.txt", StringCryptoHelper.DecodeString(Load(Resume).SelectSingleNode("/resume/fileList/file").InnerText));

			// The lock is gone, and this run is given the module id without braces.
			new Welmelio.Monitor { SingleModule = Core }.Start();
			Assert.Null(LastReport("details/error"));
			// The retry (only the file that failed) uploads it.
			Assert.Equal("1", LastReport("results/result[description='Nya filer']/value"));
			Assert.False(File.Exists(Resume));
		}

		[Fact]
		public void ForegroundMonitorBacksUpOnItsTimeSchedule()
		{
			long before = DateTime.UtcNow.Ticks;
			File.WriteAllText(Path.Combine(dir, "schemalagd.txt"), "enligt schemat");
			// KeptFile puts Settings.xml back afterwards, undoing the 10 s schedule saved below.
			using (new KeptFile("Settings.xml"))
			{
				// Only the saved file carries the 10 s schedule, because the next two lines
				// persist it and then reset this process's settings to manual.
				SettingsManager.SetUpdateTime(TimeSpan.FromSeconds(10));
				SettingsManager.Save();
				SettingsManager.SetUpdateManual(); // this process keeps the fixture's schedule; the monitor reads the file
				// Started as the README starts it: no -onlymodule and no call over WCF, only the schedule.
				Process monitor = Process.Start(new ProcessStartInfo("mono", Path.GetDirectoryName(typeof(Welmelio.Monitor).Assembly.Location) + "/WelmelioMonitor.exe -cl")
					{ UseShellExecute = false, RedirectStandardOutput = true });
				try
				{
					monitor.BeginOutputReadLine();
					// Polls for at most 90 × 500 ms = 45 s, and fails at once if the monitor
					// process dies.
					for (int i = 0; i < 90; i++)
					{
						Assert.False(monitor.HasExited);
						Thread.Sleep(500);
						try
						{
							if (LastSynch() > before && Load(Data + "Monitor.xml").SelectSingleNode("//status").InnerText == "idle")
								break;
						}
						catch (XmlException) { } // being written
					}
					// Also reached when all 90 polls pass without a run, in which case this
					// assertion fails the test.
					AssertIdleAfter(before);
				}
				finally
				{
					// -cl has no stop command: it is ended while idle, before the next run 10 s on.
					monitor.Kill();
					monitor.WaitForExit();
				}
			}
			// Checked after the kill, so it only tells whether the scheduled run's upload reached
			// the server.
			Assert.Equal("true", RemoteFile(dir, "schemalagd.txt").Attributes["complete"].Value);
		}

		[Fact]
		public void CutOffStatusFileIsWrittenAnewAtStart()
		{
			// As a save that failed halfway leaves it.
			File.WriteAllText(Data + "Monitor.xml", "<?xml version=\"1.0\" encoding=\"utf-8\"?><monitorstatus><version>1.0</version><lastSy");
			// Restores the crash-dump file to its earlier state, whatever the start writes to it.
			using (new KeptFile("LBMON_CrashDump.txt"))
			{
				// The module name matches no module, and the test only expects the process to exit
				// within 60 s.
				Process monitor = Process.Start(new ProcessStartInfo("mono", Path.GetDirectoryName(typeof(Welmelio.Monitor).Assembly.Location) + "/WelmelioMonitor.exe -cl -onlymodule ingen") { UseShellExecute = false });
				Assert.True(monitor.WaitForExit(60000));
			}
			// An idle status read from parseable XML shows the truncated file was replaced.
			Assert.Equal("idle", Load(Data + "Monitor.xml").SelectSingleNode("/monitorstatus/status").InnerText);
		}

		[Fact]
		public void RestartWrapperTakesOverALeftLockAndWaitsIdleForItsSignal()
		{
			RestartWrapperChecks.Check(typeof(SolleNix.RestartWrapper));
		}

		[Fact]
		public void AddUserPasswordOverWcfStartsBackupAtOnce()
		{
			long before = DateTime.UtcNow.Ticks;
			Welmelio.Monitor monitor = new Welmelio.Monitor();
			// A background thread, so a Start that never returns cannot keep the test host alive.
			Thread thread = new Thread(monitor.Start) { IsBackground = true };
			thread.Start();

			// The address the monitor's app.config gives its WCF host.
			ServicesSection services = (ServicesSection)System.Configuration.ConfigurationManager.GetSection("system.serviceModel/services");
			// Uses the first endpoint of the first service in this test's own configuration.
			ChannelFactory<IMonitorReceiver> factory = new ChannelFactory<IMonitorReceiver>(new BasicHttpBinding(),
				services.Services[0].Endpoints[0].Address.ToString());
			// The host may not be listening yet. Up to 30 failed calls are retried every 500 ms;
			// after that the exception filter stops matching and the CommunicationException fails
			// the test.
			for (int i = 0; ; i++)
			{
				try
				{
					Assert.True(factory.CreateChannel().addUserPassword("anna", "hemligt"));
					break;
				}
				catch (CommunicationException) when (i < 30)
				{
					Thread.Sleep(500);
				}
			}
			factory.Close();

			// Waits at most 120 × 500 ms = 60 s for a run that started after the call.
			for (int i = 0; i < 120 && LastSynch() <= before; i++)
				Thread.Sleep(500);
			AssertIdleAfter(before);
			Assert.Equal("0", LastReport("results/result[description='Misslyckade synkroniseringar']/value"));
			// The password must have been stored in the credentials file, not only used for the
			// run.
			using (CredentialManager credentials = new CredentialManager(SettingsManager.getCredentialsPath()))
				Assert.Equal("hemligt", credentials.getPassword("anna"));

			monitor.Stop();
			// Stop must let Start return within 10 s.
			Assert.True(thread.Join(10000));
		}
	}
}
