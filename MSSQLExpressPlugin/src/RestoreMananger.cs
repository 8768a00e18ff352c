/*
 * Downloads a backed-up database from the server, rebuilds it into a local file and then, on the
 * user's choice, copies it to a file or restores it into a database. A static field allows one
 * restore at a time. restore() records the date limit and server folder and shows a progress form,
 * and start() runs the work on a separate thread. That thread and the UI share the Progress_t
 * object: the thread fills progress values and raises Progressing, and the UI sets the restore
 * targets, doRestoreNow or abort. A separate static method fetches the newest file manifest and
 * the block manifests it needs, and merges them into one XML file.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Xml;
using Welmelio.Common.Communication;
using Welmelio.Common.LogSystem;
using Welmelio.Common.Presentation;
using Welmelio.Common.Security;
using System.IO;
namespace MSSQLExpressPlugin
{
	internal class RestoreMananger
	{
		/// <summary>
		/// Shared between the restore thread and the form. values holds one fraction per stage: 0
		/// file manifest download, 1 block scan, 2 block manifest downloads, 3 block data
		/// downloads, 4 rebuilding the file. neededblocks stays -1 until the distinct block owners
		/// are counted.
		/// </summary>
		public class Progress_t
		{
			public int blocks_metadata_ok;
			public int blocks_data_ok;
			public string restoredToFile;
			public string doRestoreToFile;
			public string doRestoreToDatabase;
			public bool doRestoreNow;
			public bool abort;
			public bool restoreManagerDone;
			public float[] values = new float[5];
			public int neededblocks = -1;
		}
		private DatabasePluginBase dbpb;
		private static RestoreMananger currentRM;
		private Thread currentThread;
		public RestoreMananger.Progress_t progress = new RestoreMananger.Progress_t();
		/// <summary>
		/// The empty handler lets the thread raise the event without a null check when no
		/// subscriber is attached.
		/// </summary>
		public event EventHandler Progressing = delegate
		{
		};
		private DateTime? when;
		private string serverGUID;
		private MSSQLExpressPlugin.Restoring.RestoreProgress rp;
		/// <summary>
		/// Throws while another restore is registered; the field is cleared only at the end of
		/// run(), so a new restore can begin once the previous thread finishes.
		/// </summary>
		public static RestoreMananger newRestoreMananger(DatabasePluginBase dbpb)
		{
			if (RestoreMananger.currentRM != null)
			{
				throw new Exception("Återställning pågår redan.");
			}
			RestoreMananger.currentRM = new RestoreMananger(dbpb);
			return RestoreMananger.currentRM;
		}
		private RestoreMananger(DatabasePluginBase dbpb)
		{
			this.dbpb = dbpb;
		}
		public void restore(DateTime? when, string serverGUID)
		{
			this.when = when;
			this.serverGUID = serverGUID;
			this.rp = new MSSQLExpressPlugin.Restoring.RestoreProgress(this);
			DatabasePluginBase.mainUI.ShowForm(this.rp);
		}
		public void start()
		{
			this.currentThread = new Thread(new ThreadStart(this.run));
			this.currentThread.Name = "DBRestorer";
			this.currentThread.Start();
		}
		private void run()
		{
			// Without a date, a limit a century ahead stands for no limit.
			DateTime notOlderThan = DateTime.Now.AddYears(100);
			if (this.when.HasValue)
			{
				notOlderThan = this.when.Value;
			}
			try
			{
				XmlDocument fileList = CommHelper.GetFileList(notOlderThan, this.dbpb.GetDefaultRoot());
				// The server folder is the root-level directory named after serverGUID; its
				// fileListId is then listed to find manifests.
				XmlNode node = fileList["filelist"].SelectSingleNode("child::directory[@name='" + this.serverGUID + "']");
				ulong serverDirectoryId = ulong.Parse(node.Attributes["fileListId"].Value);
				fileList = CommHelper.GetFileList(notOlderThan, serverDirectoryId);
				XmlNodeList fileManifests = fileList["filelist"].SelectNodes("child::file[contains(@name,'filemanifest')]");
				if (fileManifests == null || fileManifests.Count < 1)
				{
					throw new FileNotFoundException("Inget filmanifest på servern.");
				}
				// The manifest with the latest date attribute wins; on equal dates the earlier one
				// in the listing stays.
				XmlNode newestManifest = fileManifests[0];
				foreach (XmlNode manifest in fileManifests)
				{
					if (DateTime.Parse(manifest.Attributes["date"].Value) > DateTime.Parse(newestManifest.Attributes["date"].Value))
					{
						newestManifest = manifest;
					}
				}
				Thread.Sleep(3000);
				this.restoreFile(serverDirectoryId, newestManifest, fileList);
			}
			catch (Exception)
			{
			}
			// Any failure above leaves restoredToFile null, so the wait and both restore targets
			// below are skipped.
			this.Progressing(this, null);
			// Blocks until the UI sets doRestoreNow or abort; polling every 100 ms keeps the
			// thread responsive to abort. A failed download waits for nothing, so the UI reports it.
			while (this.progress.restoredToFile != null && !this.progress.doRestoreNow && !this.progress.abort)
			{
				Thread.Sleep(100);
			}
			// A failed download leaves no file, so there is nothing to copy or restore.
			if (!this.progress.abort && this.progress.restoredToFile != null)
			{
				if (this.progress.doRestoreToFile != null && this.progress.doRestoreToFile.Length > 0)
				{
					// A target that cannot be written is logged; thrown here it would end the program.
					try
					{
						Welmelio.Common.IO.FileSystemHelper.Copy(this.progress.restoredToFile, this.progress.doRestoreToFile, true);
						Log.Instance.WriteLine(LogLevel.DEBUG, "Återställning till fil klar.");
					}
					catch (Exception ex)
					{
						Log.Instance.WriteLine(LogLevel.ERROR, "Kunde inte återställa till fil " + this.progress.doRestoreToFile + ": " + ex.Message);
					}
				}
				if (this.progress.doRestoreToDatabase != null && this.progress.doRestoreToDatabase.Length > 0)
				{
					DatabasePluginInstance databasePluginInstance = null;
					List<TreeNodeDescriptor> localFolders = ((DatabaseGUIHandler)DatabasePluginBase.Instance).GetLocalFolders(null);
					// Each instance that does not match is reset to null, so the variable holds a
					// value after the loop only when a match broke out of it; the match compares
					// server display name and connector type, so "any" as database name has no
					// effect.
					foreach (GenericDescriptor genericDescriptor in localFolders)
					{
						if (genericDescriptor.CustomData is DatabasePluginInstance)
						{
							databasePluginInstance = (DatabasePluginInstance)genericDescriptor.CustomData;
							if (Utils.serverAndDatabaseUIDSameServer(Utils.serverAndDatabaseUID(databasePluginInstance.connector, "any"), this.serverGUID))
							{
								break;
							}
							databasePluginInstance = null;
						}
					}
					if (databasePluginInstance == null)
					{
						Log.Instance.WriteLine(LogLevel.ERROR, "Kunde inte återställa till databas. Anslutningen finns inte längre. Var vänlig återställ manuellt från fil.");
					}
					else
					{
						databasePluginInstance.connector.restoreDatabase(this.progress.restoredToFile, this.progress.doRestoreToDatabase);
						Log.Instance.WriteLine(LogLevel.DEBUG, "Återställning till databas klar.");
					}
				}
			}
			// Runs on every path, including abort and failure, so the rebuilt temp file does not
			// remain.
			DatabasePluginBase.deleteTemp(this.progress.restoredToFile);
			this.progress.restoreManagerDone = true;
			this.Progressing(this, null);
			this.Progressing(this, null);
			// Clearing the static last lets newRestoreMananger create the next restore.
			RestoreMananger.currentRM = null;
		}
		private bool updateProgress0(float amount)
		{
			this.progress.values[0] = amount;
			this.Progressing(this, null);
			return !this.progress.abort;
		}
		private bool updateProgress2(float amount)
		{
			// Overall fraction of block manifest downloads is finished ones plus the current one's
			// share, over neededblocks; with 4 owners, 1 finished and the current half done, (0.5
			// + 1) / 4 = 0.375. Returning false once abort is set hands the stop request to
			// whatever invoked the callback.
			this.progress.values[2] = amount / this.progress.neededblocks + (float)this.progress.blocks_metadata_ok / this.progress.neededblocks;
			this.Progressing(this, null);
			return !this.progress.abort;
		}
		private bool updateProgress3(float amount)
		{
			// Same formula for block data files, counted by blocks_data_ok.
			this.progress.values[3] = amount / this.progress.neededblocks + (float)this.progress.blocks_data_ok / this.progress.neededblocks;
			this.Progressing(this, null);
			return !this.progress.abort;
		}
		private bool updateProgress4(float amount)
		{
			this.progress.values[4] = amount;
			this.Progressing(this, null);
			return !this.progress.abort;
		}
		private void updateProgress(int index, float amount)
		{
			this.progress.values[index] = amount;
			this.Progressing(this, null);
		}
		private static string checkOwnerName(string owner)
		{
			// Owner names become file names under the temp folder, so empty names and names with
			// characters invalid in a file name are refused with InvalidDataException before any
			// path is built.
			if (string.IsNullOrEmpty(owner) || owner.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
			{
				throw new InvalidDataException("Ogiltigt blocknamn: " + owner);
			}
			return owner;
		}
		private void restoreFile(ulong parentid, XmlNode best, XmlDocument filelist)
		{
			try
			{
				string tempDir = DatabasePluginBase.getTempDir("restoring");
				CommHelper.GetFile(tempDir + "filemanifest.xml", ulong.Parse(best.Attributes["fileListId"].Value), true, new ProgressCallback(this.updateProgress0));
				XmlDocument fileManifest = new XmlDocument();
				fileManifest.Load(tempDir + "filemanifest.xml");
				XmlNode fileNode = fileManifest["files"].SelectSingleNode("child::file");
				// A manifest without a file element returns before restoredToFile is set, so run()
				// skips the wait and restores nothing.
				if (fileNode == null)
				{
					return;
				}
				XmlNodeList blockNodes = fileNode.SelectNodes("child::block");
				int count = blockNodes.Count;
				int blockNumber = 0;
				// Progress is reported about 100 times: 2500 blocks give an interval of 25, and
				// under 100 blocks the floor of 1 reports every block.
				int reportInterval = count / 100;
				if (reportInterval < 1)
				{
					reportInterval = 1;
				}
				// Collects distinct owners in order of first appearance; each owner has one block
				// manifest and one data file to fetch.
				List<string> owners = new List<string>();
				foreach (XmlNode blockNode in blockNodes)
				{
					blockNumber++;
					if (blockNumber % reportInterval == 0)
					{
						this.updateProgress(1, (float)blockNumber / count);
						Thread.Sleep(1);
					}
					string owner = RestoreMananger.checkOwnerName(blockNode.Attributes["owner"].Value);
					if (!owners.Contains(owner))
					{
						owners.Add(owner);
					}
				}
				this.progress.neededblocks = owners.Count;
				this.updateProgress(1, 1f);
				foreach (string owner in owners)
				{
					// The XPath contains() filter is coarse; the "#owner#" check below keeps only
					// files for exactly this owner, so owner "ab" is not taken from a name holding
					// "#abc#".
					XmlNodeList ownerFiles = filelist["filelist"].SelectNodes("child::file[contains(@name,'" + owner + "')]");
					foreach (XmlNode ownerFile in ownerFiles)
					{
						// The break leaves only the inner loop, but each later owner breaks at its
						// first file, so no further download starts.
						if (this.progress.abort)
						{
							break;
						}
						string fileName = ownerFile.Attributes["name"].Value;
						if (fileName.Contains("#" + owner + "#") && fileName.EndsWith("#blockmanifest"))
						{
							CommHelper.GetFile(tempDir + owner + ".xml", ulong.Parse(ownerFile.Attributes["fileListId"].Value), true, new ProgressCallback(this.updateProgress2));
							// The counter moves before the call with 0, so the bar shows whole
							// finished manifests: 2 of 4 gives 0.5.
							this.progress.blocks_metadata_ok++;
							this.updateProgress2(0f);
						}
					}
				}
				foreach (string owner in owners)
				{
					XmlNodeList ownerFiles = filelist["filelist"].SelectNodes("child::file[contains(@name,'" + owner + "')]");
					foreach (XmlNode ownerFile in ownerFiles)
					{
						if (this.progress.abort)
						{
							break;
						}
						string fileName = ownerFile.Attributes["name"].Value;
						if (fileName.Contains("#" + owner + "#") && fileName.EndsWith("#bin"))
						{
							CommHelper.GetFile(tempDir + owner + ".bin", ulong.Parse(ownerFile.Attributes["fileListId"].Value), true, new ProgressCallback(this.updateProgress3));
							this.progress.blocks_data_ok++;
							this.updateProgress3(0f);
						}
					}
				}
				// Every owner's block manifest and data must be loaded into the Incremator before
				// restoreBlocks rebuilds the file.
				MSSQLExpressPlugin.BlockSynch.Incremator incremator = new MSSQLExpressPlugin.BlockSynch.Incremator();
				incremator.newRestore(tempDir);
				foreach (string owner in owners)
				{
					if (this.progress.abort)
					{
						break;
					}
					incremator.loadBlockManifest(owner, tempDir + owner + ".xml", tempDir + owner + ".bin");
				}
				// restoredToFile is set before rebuilding, so the catch below can delete a partly
				// written file.
				this.progress.restoredToFile = DatabasePluginBase.getTempFile("restored.bin");
				foreach (XmlNode allDataNode in fileManifest["files"].SelectNodes("child::file"))
				{
					if (this.progress.abort)
					{
						break;
					}
					incremator.restoreBlocks(allDataNode, this.progress.restoredToFile, new ProgressCallback(this.updateProgress4));
					// Only the first file element of the manifest is rebuilt.
					break;
				}
				incremator.Close();
				DatabasePluginBase.deleteTemp(tempDir);
				this.Progressing(this, null);
			}
			catch (Exception ex)
			{
				// A partly rebuilt file is dropped, so run() restores nothing and the UI reports it.
				Log.Instance.WriteLine(LogLevel.ERROR, "Återställning misslyckades: " + ex.Message);
				DatabasePluginBase.deleteTemp(this.progress.restoredToFile);
				this.progress.restoredToFile = null;
			}
		}
		/// <summary>
		/// Returns true only when the server holds a file manifest for this server dated at or
		/// after notOlderThan. It then downloads that manifest and each needed owner's block
		/// manifest, and replaces savetofile with one document whose "root" element holds every
		/// block manifest. No server folder, no manifests, an older newest manifest or any failure
		/// inside the try block returns false. Errors from the first root lookup and listing are
		/// not caught here.
		/// </summary>
		public static bool isPartialBackup_AndIfSo_FetchFullFromServer(DateTime notOlderThan, string serverGUID, string savetofile, ProgressCallback pcb)
		{
			// The root is created on the first run; the listing time is taken after, so it is seen.
			ulong root = DatabasePluginBase.Instance.GetDefaultRoot();
			DateTime utcNow = DateTime.UtcNow;
			XmlDocument fileList = CommHelper.GetFileList(utcNow, root);
			Log.Instance.WriteLine(LogLevel.VERBOSE, "isPartialBackup_AndIfSo_FetchFullFromServer|XmlDocument doc: " + fileList.ToString());
			Log.Instance.WriteLine(LogLevel.VERBOSE, "isPartialBackup_AndIfSo_FetchFullFromServer|XmlDocument doc: " + fileList.InnerXml.ToString());
			bool result;
			try
			{
				XmlNode serverDirectory = fileList["filelist"].SelectSingleNode("child::directory[@name='" + serverGUID + "']");
				Log.Instance.WriteLine(LogLevel.VERBOSE, "isPartialBackup_AndIfSo_FetchFullFromServer|XmlDocument doc.OuterXml: " + fileList.OuterXml);
				Log.Instance.WriteLine(LogLevel.VERBOSE, "isPartialBackup_AndIfSo_FetchFullFromServer|XmlNode n: " + serverDirectory);
				if (serverDirectory == null)
				{
					Log.Instance.WriteLine(LogLevel.DEBUG, "  Kan inte göra partiell backup, gör istället full backup.");
					result = false;
					return result;
				}
				ulong serverDirectoryId = ulong.Parse(serverDirectory.Attributes["fileListId"].Value);
				Log.Instance.WriteLine(LogLevel.VERBOSE, "isPartialBackup_AndIfSo_FetchFullFromServer|ulong serverID: " + serverDirectoryId);
				fileList = CommHelper.GetFileList(utcNow, serverDirectoryId);
				Log.Instance.WriteLine(LogLevel.VERBOSE, "isPartialBackup_AndIfSo_FetchFullFromServer|doc: " + fileList.InnerXml.ToString());
				// Names must contain "#filemanifest" or "#blockmanifest"; a server folder holding
				// no block manifests also returns false.
				XmlNodeList fileManifests = fileList["filelist"].SelectNodes("child::file[contains(@name,'#filemanifest')]");
				XmlNodeList blockManifests = fileList["filelist"].SelectNodes("child::file[contains(@name,'#blockmanifest')]");
				if (fileManifests == null || fileManifests.Count < 1)
				{
					Log.Instance.WriteLine(LogLevel.VERBOSE, " 'fileManifests == null || fileManifests.Count < 1'");
					result = false;
					return result;
				}
				if (blockManifests == null || blockManifests.Count < 1)
				{
					Log.Instance.WriteLine(LogLevel.VERBOSE, " 'blockManifests == null || blockManifests.Count < 1'");
					result = false;
					return result;
				}
				XmlNode newestManifest = fileManifests[0];
				foreach (XmlNode manifest in fileManifests)
				{
					if (DateTime.Parse(manifest.Attributes["date"].Value) > DateTime.Parse(newestManifest.Attributes["date"].Value))
					{
						newestManifest = manifest;
					}
				}
				string manifestId = newestManifest.Attributes["name"].Value.Split(new char[]
				{
					'#'
				})[1];
				if (DateTime.Parse(newestManifest.Attributes["date"].Value) < notOlderThan)
				{
					result = false;
					return result;
				}
				// pcb receives progress for this download and for each block manifest download
				// below.
				CommHelper.GetFile(savetofile, ulong.Parse(newestManifest.Attributes["fileListId"].Value), true, pcb);
				List<string[]> ownerManifests = new List<string[]>();
				MSSQLExpressPlugin.BlockSynch.FileManifest fileManifest = new MSSQLExpressPlugin.BlockSynch.FileManifest(savetofile);
				// Each file block's owner is paired with the first block manifest in the listing
				// whose name contains "#owner#". Exists keeps an owner from being added twice, and
				// both branches break after the first match.
				foreach (XmlNode fileBlock in fileManifest.getFileBlock())
				{
					foreach (XmlNode node in blockManifests)
					{
						if (node.Attributes["name"].Value.Contains("#" + fileBlock.Attributes["owner"].Value + "#"))
						{
							if (ownerManifests.Count > 0)
							{
								if (ownerManifests.Exists((string[] a) => a[0] == fileBlock.Attributes["owner"].Value))
								{
									break;
								}
								ownerManifests.Add(new string[]
								{
									fileBlock.Attributes["owner"].Value,
									node.Attributes["fileListId"].Value
								});
								break;
							}
							else
							{
								ownerManifests.Add(new string[]
								{
									fileBlock.Attributes["owner"].Value,
									node.Attributes["fileListId"].Value
								});
								break;
							}
						}
					}
				}
				foreach (string[] ownerManifest in ownerManifests)
				{
					// Each block manifest is saved next to savetofile as owner.xml, the path the
					// merge loop below reads back.
					CommHelper.GetFile(Path.Combine(Path.GetDirectoryName(savetofile), RestoreMananger.checkOwnerName(ownerManifest[0]) + ".xml"), ulong.Parse(ownerManifest[1]), true, pcb);
				}
				MSSQLExpressPlugin.BlockSynch.BlockList blockList = new MSSQLExpressPlugin.BlockSynch.BlockList();
				XmlDocument rootDocument = new XmlDocument();
				rootDocument.InsertBefore(rootDocument.CreateXmlDeclaration("1.0", "utf-8", null), rootDocument.DocumentElement);
				XmlNode rootElement = rootDocument.CreateElement("root");
				rootDocument.AppendChild(rootElement);
				foreach (string[] ownerManifest in ownerManifests)
				{
					string filename = Path.Combine(Path.GetDirectoryName(savetofile), RestoreMananger.checkOwnerName(ownerManifest[0])) + ".xml";
					XmlDocument blockManifest = new XmlDocument();
					blockManifest.Load(filename);
					XmlNode importedManifest = rootDocument.ImportNode(blockManifest.DocumentElement, true);
					rootElement.AppendChild(importedManifest);
				}
				// The downloaded file manifest is deleted and replaced by the merged document
				// under the same name.
				File.Delete(savetofile);
				rootDocument.Save(savetofile);
				result = true;
				return result;
			}
			catch (Exception ex)
			{
				Log.Instance.WriteLine(LogLevel.ERROR, ex.Message + " | " + ex.Source);
				result = false;
			}
			return result;
		}
	}
}
