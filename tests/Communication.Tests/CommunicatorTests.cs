using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Xml;
using Welmelio.Common.Communication;
using Welmelio.Common.Security;
using Welmelio.Common.Settings;
using Xunit;

namespace Welmelio.Common.Tests
{
	/// <summary>
	/// The Communicator against the backup server stand-in started by .ci/run, whose address
	/// (127.0.0.1:PORT) is in WELMELIO_TEST_SERVER. Settings.xml is put back as it was.
	/// </summary>
	public class CommunicatorTests
	{
		[Fact]
		public void StoresFilesWithHistoryAndRefusesLicence()
		{
			string server = Environment.GetEnvironmentVariable("WELMELIO_TEST_SERVER");
			Assert.False(string.IsNullOrEmpty(server), "WELMELIO_TEST_SERVER saknas");
			string settingsFile = SettingsManager.DataPath + "Settings.xml";
			byte[] settings = File.Exists(settingsFile) ? File.ReadAllBytes(settingsFile) : null;
			string loginServer = SettingsManager.LoginServer;
			string local = Path.GetTempFileName();
			try
			{
				SettingsManager.LoginServer = server;
				SettingsManager.Save();

				// The first call signs in (challenge, login, session cookie).
				Assert.Equal(server, Communicator.GetHomeServer());
				Assert.Equal(LicenseStatus.Invalid, Communicator.VerifyClient());
				// The stand-in keeps one list of paid add-ons for all tests and never takes a mark back
				// (the SQL Server tests mark theirs), so this test marks that module paid itself: the
				// list is the core module, which the client adds, and the paid module only.
				Guid sql = new Guid("{16a6c13c-6841-4d8b-a19f-b367fec402be}");
				string b = Guid.NewGuid().ToString("N"), part = "--" + b + "\r\nContent-Disposition: form-data; name=";
				using (WebClient http = new WebClient())
				{
					http.Headers["Content-Type"] = "multipart/form-data; boundary=" + b;
					http.UploadString("https://" + server + "/", part + "\"request\"\r\n\r\nTestSetPaidPlugin\r\n" + part + "\"plugin\"\r\n\r\n" + sql.ToString("B") + "\r\n--" + b + "--\r\n");
				}
				Assert.Equal(new List<Guid> { new Guid("{976B19AE-6D50-44c1-B2AA-C55C6957DD9C}"), sql }, Communicator.GetActivePlugins());

				ulong dir = Communicator.CreateDirectory(StringCryptoHelper.EncodeString(Guid.NewGuid().ToString("B")), null);
				DateTime beforeUpload = DateTime.Now;
				Thread.Sleep(1100);
				byte[] content = new byte[2500];
				new Random(4).NextBytes(content);
				string md5 = BitConverter.ToString(MD5.Create().ComputeHash(content)).Replace("-", "").ToLower();
				ulong file = Communicator.CreateFile(StringCryptoHelper.EncodeString("data.bin"), dir, content.Length, content.Length, md5);
				for (int pos = 0; pos < content.Length; pos += 1000)
				{
					int size = Math.Min(1000, content.Length - pos);
					Communicator.UploadFileChunk(file, pos, pos + size - 1, content.Skip(pos).Take(size).ToArray(), size);
				}
				string query = "child::file[@fileListId='" + file + "' and @complete='true' and @checksum='" + md5 + "']";
				Assert.NotNull(Communicator.GetFileList(DateTime.Now, dir)["filelist"].SelectSingleNode(query));
				Assert.Null(Communicator.GetFileList(beforeUpload, dir)["filelist"].SelectSingleNode(query));

				Communicator.GetFile(local, file, true, null);
				Assert.Equal(content, File.ReadAllBytes(local));
				// A download that fails on the way (here in the progress report) leaves no file.
				Assert.Throws<ObjectDisposedException>(() => Communicator.GetFile(local + ".fel", file, false, p => { throw new ObjectDisposedException("dialog"); }));
				Assert.False(File.Exists(local + ".fel"));

				DateTime beforeDelete = DateTime.Now;
				Thread.Sleep(1100);
				Communicator.DeleteEntry(file);
				Assert.Null(Communicator.GetFileList(DateTime.Now, dir)["filelist"].SelectSingleNode(query));
				Assert.NotNull(Communicator.GetFileList(beforeDelete, dir)["filelist"].SelectSingleNode(query));
			}
			finally
			{
				File.Delete(local);
				SettingsManager.LoginServer = loginServer;
				if (settings != null)
				{
					File.WriteAllBytes(settingsFile, settings);
				}
				else
				{
					File.Delete(settingsFile);
				}
			}
		}
	}
}
