/*
 * Restores backed-up files from the server to local folders on a background thread, reporting
 * progress, the current file name and status text through events raised on that thread. Each
 * constructor picks a mode: chosen files into one root, chosen folders into one root, or folders
 * each into the root at the same index with some folder IDs skipped. Main fetches each file list,
 * patches it so shadows appear under their real names, and passes it to DownloadFiles, which
 * writes the files and then recurses into subdirectories. Questions and errors go to the
 * DownloadDialog as message boxes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.IO;
using System.Security.Cryptography;

using Welmelio.Common;
using Welmelio.Common.IO;
using Welmelio.Common.LogSystem;
using Welmelio.Common.Settings;
using Welmelio.Common.Communication;
using Welmelio.Common.Security;
using Welmelio.Common.Presentation;

using AlveRa.Common;

namespace AlveRa.Presentation.Dialogs.DialogWorkers
{
	class DownloadDialogWorker
	{
		DownloadDialog downloadDialog;
		Thread downloadThread;
		bool running;
		bool aborted;

		FileSystemEntry localRoot;
		/// <summary>
		/// Used only by the third constructor. Main sets localRoot to localRoots[i] before
		/// restoring remoteFolders[i], so this list needs at least as many entries as
		/// remoteFolders.
		/// </summary>
		List<FileSystemEntry> localRoots;
		DateTime time;
		List<ListViewItemDescriptor> remoteFiles;
		List<TreeNodeDescriptor> remoteFolders;
		/// <summary>
		/// fileListId values of directories that DownloadFiles must not restore; null disables the
		/// check.
		/// </summary>
		List<ulong?> excludeFolders;

		/// <summary>
		/// Remember the answers AllNo and AllYes to the overwrite question for the rest of the run,
		/// including nested directories.
		/// </summary>
		bool skipAll;
		bool overwriteAll;

		float progress;
		string fileName;
		string information;

		/// <summary>
		/// Names of the directories between localRoot and the list being restored, innermost on
		/// top; pushed and popped around each recursive DownloadFiles call.
		/// </summary>
		Stack<string> directoryStack;

		public event EventHandler FileNameChanged = delegate { };
		public event EventHandler ProgressChanged = delegate { };
		public event EventHandler DownloadDone = delegate { };
		public event EventHandler InformationChanged = delegate { };


		public DownloadDialogWorker(DownloadDialog downloadDialog, FileSystemEntry localRoot, List<ListViewItemDescriptor> files, DateTime time)
		{
			this.downloadDialog = downloadDialog;
			this.localRoot = localRoot;
			this.remoteFiles = files;
			this.time = time;
			InitializeWorker();
		}

		public DownloadDialogWorker(DownloadDialog downloadDialog, FileSystemEntry localRoot, List<TreeNodeDescriptor> folders, DateTime time)
		{
			this.downloadDialog = downloadDialog;
			this.localRoot = localRoot;
			this.remoteFolders = folders;
			this.time = time;
			InitializeWorker();
		}

		public DownloadDialogWorker(DownloadDialog downloadDialog, List<FileSystemEntry> localRoots, List<TreeNodeDescriptor> folders, List<ulong?> excludeFolders, DateTime time)
		{
			this.downloadDialog = downloadDialog;
			this.localRoots = localRoots;
			this.remoteFolders = folders;
			this.excludeFolders = excludeFolders;
			this.time = time;
			InitializeWorker();
		}

		private void InitializeWorker()
		{
			directoryStack = new Stack<string>();
			downloadThread = new Thread(Main);
			downloadThread.Name = "AlveRaDownloadThread";

			skipAll = false;
			overwriteAll = false;
		}

		public void Start()
		{
			if (downloadThread.ThreadState != ThreadState.Running)
			{
				downloadThread.Start();
			}
		}

		/// <summary>
		/// Clears running and waits for Main to end. Main only checks the flag between files and
		/// directories, so a file being transferred finishes first.
		/// </summary>
		public void Stop()
		{
			running = false;
			if (downloadThread.ThreadState != ThreadState.Unstarted)
			{
				downloadThread.Join();
			}
		}

		/// <summary>
		/// Only sets a flag: the loops return at their next check, and ProgressCallback starts
		/// returning false.
		/// </summary>
		public void Abort()
		{
			aborted = true;
		}

		public bool Aborted
		{
			get
			{
				return aborted;
			}
		}

		public bool IsRunning
		{
			get
			{
				return running;
			}
		}

		public float Progress
		{
			get
			{
				return progress;
			}
		}

		public string FileName
		{
			get
			{
				return fileName;
			}
		}

		public string Information
		{
			get
			{
				return information;
			}
		}

		private void SetProgress(float progress)
		{
			this.progress = progress;
			ProgressChanged(this, null);
		}
		private void SetFileName(string fileName)
		{
			this.fileName = fileName;
			FileNameChanged(this, null);
		}
		private void SetInformation(string information)
		{
			this.information = information;
			InformationChanged(this, null);
		}

		private void Main()
		{
			running = true;

			try
			{
				if (remoteFiles != null)
				{
					foreach (ListViewItemDescriptor remoteFile in remoteFiles)
					{
						XmlDocument fileList = Communicator.GetFileList(time, remoteFile.FileID);
						DownloadFiles(ShadowHandler.PatchFileList(fileList, true));
					}
				}

				if (remoteFolders != null)
				{
					int index = 0;
					foreach (TreeNodeDescriptor remoteFolder in remoteFolders)
					{
						if (localRoots != null)
						{
							localRoot = localRoots[index]; index++;
						}

						XmlDocument fileList = Communicator.GetFileList(time, remoteFolder.FileID);
						DownloadFiles(ShadowHandler.PatchFileList(fileList, false));
					}
				}
			}
			catch (Exception e)
			{
				// A file list that cannot be had ends the restore as aborted, not the process.
				if (!aborted)
					downloadDialog.ShowMessageBox("Fel vid återskapning" + Environment.NewLine + "Anledning: " + e.Message, "Fel vid återskapning", MessageBoxButtons.OK, MessageBoxIcon.Error);
				aborted = true;
			}

			// DownloadDone is raised while running is still true, so a handler reading IsRunning
			// sees true.
			DownloadDone(this, null);
			running = false;
		}

		/// <summary>
		/// Builds the path from localRoot plus the directory stack. With root C:\R after pushing a
		/// then b, CopyTo yields [b, a], and inserting each at the front gives a\b\. Adding the
		/// root makes C:\R\a\b\, and cutting the last backslash gives C:\R\a\b. An empty stack
		/// gives C:\R.
		/// </summary>
		private string CurrentLocalPath
		{
			get
			{
				string[] dirArr = new string[directoryStack.Count];
				directoryStack.CopyTo(dirArr, 0);

				StringBuilder path = new StringBuilder();
				foreach (string dir in dirArr)
				{
					path.Insert(0, dir + @"\");
				}
				path.Insert(0, this.localRoot.FullName + @"\");

				return path.ToString().Substring(0, path.Length - 1);
			}
		}

		/// <summary>
		/// The root gets exactly one trailing separator, so C:\R2\x is not taken as inside C:\R.
		/// GetFullPath resolves .. segments, so a list name like ..\x lands outside the root and is
		/// rejected. A path GetFullPath cannot handle also counts as outside.
		/// </summary>
		private bool IsInsideLocalRoot(string path)
		{
			try
			{
				string root = Path.GetFullPath(this.localRoot.FullName).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
				string fullPath = Path.GetFullPath(path);
				return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
			}
			catch (Exception)
			{
				return false;
			}
		}

		private void DownloadFiles(XmlDocument fileList)
		{
			string errorMessage = string.Empty;
			bool errorFlag = false;

			// Files are handled before subdirectories, and only nodes marked complete="true" are
			// restored.
			foreach (XmlNode file in fileList["filelist"].SelectNodes("child::file"))
			{
				bool retry = false;
				if (file.Attributes["complete"].Value == "true")
				{
					do
					{
						if (aborted || !running)
							return;
						retry = false;

						string newFilePath = CurrentLocalPath + @"\" + StringCryptoHelper.DecodeString(file.Attributes["name"].Value);
						if (!IsInsideLocalRoot(newFilePath))
						{
							Log.Instance.WriteLine(LogLevel.Warning, "Ogiltigt filnamn i fillistan : " + newFilePath);
							SetProgress(1.0f);
							// In a do-while, continue jumps to the retry test. Retry is false at
							// every continue in this loop, so each one moves on to the next file.
							continue;
						}
						SetProgress(0.0f);
						SetFileName(newFilePath);
						SetInformation("Laddar ner fildata...");

						// Kolla om filen existerar! Hantera det testet!
						if (FileSystemHelper.Exists(newFilePath))
						{
							if (skipAll == true)
							{
								SetProgress(1.0f);
								continue;
							}

							if (!overwriteAll)
							{
								MemoryBoxResult answer = downloadDialog.ShowMemoryBox("Filen \"" + newFilePath + "\" finns redan, vill du skriva över den?", "Skriva över?", MemoryBoxButtons.YesNoAll);
								switch (answer)
								{
									case MemoryBoxResult.No:
										// Yes matches no case and falls out of the switch,
										// overwriting this file only; No skips this file without
										// changing later questions.
										continue;

									case MemoryBoxResult.AllNo:
										skipAll = true;
										continue;

									case MemoryBoxResult.AllYes:
										overwriteAll = true;
										break;
								}
							}
						}

						try
						{
							// A missing checksum, or one equal to "0", downloads nothing, so no
							// local file is written for that node.
							if (file.Attributes["checksum"] != null && file.Attributes["checksum"].Value != "0")
							{
								// TempPath is joined without a separator, so it has to end with
								// one; every file goes through the same recreate.lb.tmp.
								Communicator.GetFile(Welmelio.Common.Settings.SettingsManager.TempPath + @"recreate.lb.tmp", ulong.Parse(file.Attributes["fileListId"].Value), true, new ProgressCallback(ProgressCallback));

								FileStream downloadedStream = FileSystemHelper.Open(SettingsManager.TempPath + "recreate.lb.tmp", FileMode.Open, FileAccess.Read);
								if (CryptoHelperBase.IsEncryptedData(downloadedStream))
								{
									SetInformation("Verifierar och dekrypterar fildata...");

									downloadedStream.Close();

									// Encrypted data is decrypted next to the target as
									// name.lb.tmp and only then moved over the target.
									Welmelio.Common.Security.FileCryptoHelper.DecryptFile(SettingsManager.Crypto, SettingsManager.TempPath + @"recreate.lb.tmp", newFilePath + @".lb.tmp");
									FileSystemHelper.Delete(SettingsManager.TempPath + "recreate.lb.tmp");
									FileSystemHelper.Move(newFilePath + ".lb.tmp", newFilePath, true);
								}
								else
								{
									SetInformation("Verifierar fildata...");

									// Unencrypted data is moved into place only when its hash
									// matches the checksum attribute; a mismatch goes to the error
									// prompt below.
									if (Hash.VerifyHash(downloadedStream, file.Attributes["checksum"].Value))
									{
										downloadedStream.Close();
										FileSystemHelper.Move(SettingsManager.TempPath + "recreate.lb.tmp", newFilePath, true);
									}
									else
									{
										downloadedStream.Close();
										errorMessage = "kunde inte verifiera checksumma";
										errorFlag = true;
									}
								}
							}

							retry = false;
						}
						catch (Exception e)
						{
							errorMessage = e.Message;
							errorFlag = true;
						}

						if (errorFlag)
						{
							SetInformation("Fel vid återskapning.");
							DialogResult result = downloadDialog.ShowMessageBox("Fel vid återskapning av filen \"" + newFilePath + "\"" + Environment.NewLine + "Anledning: " + errorMessage, "Fel vid återskapning", MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Error);
							// Retry runs the same file again. Abort sets aborted, which the next
							// pass's check turns into a return. Ignore moves on to the next file.
							if (result == DialogResult.Retry)
							{
								retry = true;
							}
							else if (result == DialogResult.Abort)
							{
								aborted = true;
							}

							errorFlag = false;
							errorMessage = string.Empty;
						}
					} while (retry);
				}
			}

			SetInformation("Bearbetar fillista.");
			foreach (XmlNode directory in fileList["filelist"].SelectNodes("child::directory"))
			{
				if (aborted || !running)
					return;

				bool exclude = false;

				// Om det finns en lista på kataloger som ska uteslutas så kolla om katalogen ska undantas.
				if (excludeFolders != null)
				{
					try
					{
						// A missing or unparsable ID is swallowed, which leaves the directory
						// included.
						ulong? id = Convert.ToUInt64(directory.Attributes["fileListId"].Value);

						if (excludeFolders.Contains(id))
						{
							exclude = true;
						}
					}
					catch (Exception)
					{
						// xml fel?! ska antagligen inte ske ... Men det kan ju vara en virusattack :S
					}
				}

				if (!exclude)
				{
					string directoryFullName = StringCryptoHelper.DecodeString(directory.Attributes["name"].Value);
					string localPath = CurrentLocalPath + @"\" + directoryFullName;

					if (!IsInsideLocalRoot(localPath))
					{
						Log.Instance.WriteLine(LogLevel.Warning, "Ogiltigt katalognamn i fillistan : " + localPath);
						continue;
					}

					// Kolla om katalogen redan existerar!
					if (!FileSystemHelper.Exists(localPath))
					{
						FileSystemHelper.CreateDirectory(localPath);
					}
					else
					{
						FileAttributes fileAttributes = FileSystemHelper.GetAttributes(localPath);
						if ((fileAttributes & FileAttributes.Directory) != FileAttributes.Directory)
						{
							DialogResult result = downloadDialog.ShowMessageBox("Filen \"" + localPath + "\" finns, men är inte en katalog." + Environment.NewLine + "Vill du avbryta återskapningen?", "Katalogfel", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation);

							// Answering Yes to "abort?" ends the restore; No keeps going without this
							// directory, which a file takes the place of.
							if (result == DialogResult.Yes || result == DialogResult.Cancel || result == DialogResult.Abort)
							{
								this.SetProgress(100.0f);
								this.SetInformation("Avbruten...");

								aborted = true;
								continue;
							}
							continue;
						}
					}

					// Pushing before the recursive call makes CurrentLocalPath point into this
					// directory for its files. If the child list cannot be fetched, the exception
					// skips the Pop and travels up to Main, which ends the run.
					directoryStack.Push(directoryFullName);
					DownloadFiles(ShadowHandler.PatchFileList(Communicator.GetFileList(time, ulong.Parse(directory.Attributes["fileListId"].Value)), false));
					directoryStack.Pop();
				}
			}
		}

		/// <summary>
		/// Clamps values above 1.0 before reporting; the return value is false once Abort has been
		/// called.
		/// </summary>
		private bool ProgressCallback(float progress)
		{
			if (progress > 1.0f)
				progress = 1.0f;

			SetProgress(progress);

			return !aborted;
		}
	}
}
