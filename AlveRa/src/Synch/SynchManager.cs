/*
 * Backs up configured local and network folders to a server by comparing each local directory with
 * the server's listing, then creating, updating or deleting remote entries to match. Synchronize
 * first counts eligible files and bytes for progress and finds this machine's root entry on the
 * server. SynchRoots then walks each configured folder through SynchNode, which recurses into
 * subdirectories and hands files to SynchNewFile or SynchKnownFile, both of which upload through
 * UploadFileContent. The run counters, fail list, retry list and shadow handler are instance
 * fields reset at the start of Synchronize and shared by every step. Failed paths are written,
 * encoded, into the resume document, so a later run given that document revisits only those paths,
 * as ExaminePath decides.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using System.Xml;
using System.Runtime.InteropServices;

using Welmelio.Common.Communication;
using Welmelio.Common.Security;
using Welmelio.Common.IO;
using Welmelio.Common.LogSystem;
using Welmelio.Common.Report;
using Welmelio.Common.Settings;
using Welmelio.Native.Security;
using AlveRa.Common;
using AlveRa.Settings;

namespace AlveRa.Synch
{
	/// <summary>
	/// One instance holds the state of its last run, so AddReportSection describes whichever
	/// Synchronize call finished most recently.
	/// </summary>
	internal class SynchManager
	{
		#region EventHandling

		/// <summary>
		/// Last progress text built by OnStatusMessage, with a percentage prefix; read it when
		/// StatusMessageChanged fires.
		/// </summary>
		public string StatusMessage	
		{
			get { return statusMessage;}
		}
		private string statusMessage;
		/// <summary>
		/// Both events start with an empty delegate, so raising them needs no null check even with
		/// no subscribers.
		/// </summary>
		public event EventHandler StatusMessageChanged = delegate { };

		/// <summary>
		/// Set by OnErrorMessage, which raises ErrorMessageChanged right after storing the text.
		/// </summary>
		public string ErrorMessage
		{
			get { return errorMessage;}
		}
		private string errorMessage;
		public event EventHandler ErrorMessageChanged = delegate { };

		#endregion

		#region PrivateMembers
		/// <summary>
		/// Set by Abort and polled at the top of loops and between upload chunks, so work stops at
		/// the next check rather than at once.
		/// </summary>
		private bool abort;
		/// <summary>
		/// Set true when Synchronize starts; set false on its returns and before the rethrow from
		/// the sync phase.
		/// </summary>
		private bool running;
		/// <summary>
		/// True when the resume document listed paths; this puts ExaminePath in filter mode and
		/// turns off the shadow-copy fallback for failed files.
		/// </summary>
		private bool retrying;
		/// <summary>
		/// When true, server deletes, directory creates and uploads are skipped while the counters
		/// still change as if they ran.
		/// </summary>
		private bool simulate;

		/// <summary>
		/// Seeded from clock ticks in Synchronize; its only use is to supply new directory IDs in
		/// simulate mode.
		/// </summary>
		private Random randomizer;

		private List<FolderSettings> folderSettingsList;
		private GlobalSettings globalSettings;
		/// <summary>
		/// Keyed by full path, with folder paths ending in a backslash; the first exception for a
		/// path is kept and later ones are dropped. It feeds both the resume document and the
		/// report.
		/// </summary>
		private Dictionary<string, Exception> failList;
		/// <summary>
		/// Decoded paths from the resume document; an entry is removed when that path later syncs
		/// successfully.
		/// </summary>
		private List<string> retryList;
		/// <summary>
		/// Replaced on every GetFileList call and the old one disposed, so it describes the listing
		/// fetched most recently. SynchNode uses it for a directory's files before recursing, and
		/// the recursion replaces it.
		/// </summary>
		private ShadowHandler shadowHandler;

		//Status
		private int newFiles;
		private int newFolders;
		private int changedFiles;
		private int removedFiles;
		private int removedFolders;
		private int failedSyncs;
		private int skippedFolders;
		private int skippedFiles;
		/// <summary>
		/// totalBackupSize and nrOfFilesUnderSync are fixed in the preparation phase; inspectedSize
		/// and inspectedCount grow during the sync, and the two pairs make up the progress
		/// percentage.
		/// </summary>
		private long totalBackupSize;
		private long inspectedSize;
		private int inspectedCount;
		private int nrOfFilesUnderSync;
		private int nrOfFoldersUnderSync;
		private int filteredFiles;
		private int filteredFolders;
		private int shadowedFiles;
		#endregion

		public SynchManager()
		{
			abort = false;
			running = false;
		}

		public bool IsRunning
		{
			get {return running;}
		}

		/// <summary>
		/// Takes effect only while a run is active; Synchronize clears abort when it starts, so an
		/// earlier flag could not carry over anyway.
		/// </summary>
		public void Abort()
		{
			if (running)
				abort = true;
		}

        /// <summary>
        /// The percentage is the mean of the byte fraction and the file-count fraction, each
        /// truncated to an int. Example: 50 of 200 MB inspected gives 25, 30 of 40 files gives 75,
        /// so the prefix is "(50 %) ".
        /// </summary>
        private void OnStatusMessage(string message)
        {
            int inspectedSizePercent = (int)(((double)inspectedSize / totalBackupSize) * 100);
            int inspectedCountPercent = (int)(((double)inspectedCount / nrOfFilesUnderSync) * 100);
            statusMessage = "(" + ((inspectedSizePercent + inspectedCountPercent) / 2) + " %) " + message;
            StatusMessageChanged(this, null);
        }

		private void OnErrorMessage(string message)
		{
			errorMessage = message;
			ErrorMessageChanged(this, null);
		}

		#region MainLogic

		/// <summary>
		/// Returns false if the server root can't be fetched; otherwise returns whether failedSyncs
		/// stayed at zero. resumeDoc must have a document element and is changed in place. Its
		/// fileList element is rewritten only when something failed; otherwise it is left as it
		/// was.
		/// </summary>
		public bool Synchronize(XmlDocument resumeDoc, bool simulate)
		{
			newFiles = 0;					
			newFolders = 0;					
			changedFiles = 0;					
			removedFiles = 0;					
			removedFolders = 0;					
			failedSyncs = 0;					
			totalBackupSize = 0;		
			nrOfFilesUnderSync = 0;
			nrOfFoldersUnderSync = 0;
			skippedFiles = 0;					
			skippedFolders = 0;
			filteredFiles = 0;
			filteredFolders = 0;
			shadowedFiles = 0;
			inspectedCount = 0;
			inspectedSize = 0;

			abort = false;
			running = true;
			this.simulate = simulate;
			// Casting Ticks to int keeps only the low 32 bits in the default unchecked context.
			randomizer = new Random((int)DateTime.Now.Ticks);

			failList = new Dictionary<string, Exception>();
			retryList = new List<string>();

			// Each file element holds an encoded path; paths ending in a backslash mark folders,
			// matching the form MarkFile is given.
			if (resumeDoc.DocumentElement["fileList"] != null)
			{
				foreach (XmlNode node in resumeDoc.DocumentElement["fileList"].SelectNodes("descendant::file"))
					retryList.Add(StringCryptoHelper.DecodeString(node.InnerText));
			}

			if (retryList.Count == 0)
				retrying = false;
			else 
				retrying = true;

			folderSettingsList = CoreSettings.Instance.GetFolders(null);
			
			globalSettings = CoreSettings.Instance.GetGlobalSettings();

			// With no configured folders the run counts as a success without contacting the
			// server.
			if (folderSettingsList.Count == 0)
			{
				running = false;
				return true;
			}

			// The preparation phase only counts entries for the progress figures. Access, COM and
			// not-found errors are swallowed per folder, so they leave the totals short instead of
			// stopping the run.
			using (new NtPrivileges(NtPrivilege.SeBackupPrivilege | NtPrivilege.SeRestorePrivilege))
			{
				foreach (FolderSettings folderSettings in folderSettingsList)
				{
					// An impersonator is created only for network or redirected folders that have
					// a user name; the finally block disposes it after that folder's counting.
					NtImpersonator ntImpersonator=null;
					if ((folderSettings.Options & FolderOptions.NetworkFolder) == FolderOptions.NetworkFolder ||
						(folderSettings.Options & FolderOptions.RedirectedFolder) == FolderOptions.RedirectedFolder)
					{
						if (folderSettings.UserName != string.Empty)
						{
							string userName = folderSettings.UserName;
							string password = folderSettings.Password;
							string domain = FileSystemHelper.GetDomainName(folderSettings.FolderName);
							ntImpersonator = new Welmelio.Native.Security.NtImpersonator(userName, domain, password);
						}
					}

					try
					{
						//Preparation phase
						if (FileSystemHelper.Exists(folderSettings.FolderName))
						{
							List<FileSystemEntry> files;
							List<FileSystemEntry> dirs;

							// The second argument to GetFiles and GetDirectories follows the
							// IncludeSubDirs option here, unlike SynchNode, which always passes
							// false and recurses itself.
							if ((folderSettings.Options & FolderOptions.IncludeSubDirs) == FolderOptions.IncludeSubDirs)
							{
								files = FileSystemHelper.GetFiles(folderSettings.FolderName, true, false);
								dirs = FileSystemHelper.GetDirectories(folderSettings.FolderName, true, false);
							}
							else 
							{
								files = FileSystemHelper.GetFiles(folderSettings.FolderName, false, false);
								dirs = FileSystemHelper.GetDirectories(folderSettings.FolderName, false, false);
							}

							//Count the total number of filew to be backed up
							foreach (FileSystemEntry file in files)
							{
								// Only entries that pass Filter are counted, because these totals
								// are the denominators in OnStatusMessage.
								if(Filter.FileValid(file.FullName, folderSettings, globalSettings))
								{
									totalBackupSize += file.Size;
									nrOfFilesUnderSync++;
								}
							}

							//Count the total number of folders to be backed up
							foreach (FileSystemEntry dir in dirs)
							{
								if (Filter.FileValid(dir.FullName, folderSettings, globalSettings))
									nrOfFoldersUnderSync++;
							}														
						}
					}
					catch (System.UnauthorizedAccessException)
					{
					}
					catch (COMException)
					{
					}
					catch (DirectoryNotFoundException)
					{
						// Most likely an valid connection
					}
					catch (FileNotFoundException)
					{
						// Most likely an valid connection
					}
					finally
					{
						if (ntImpersonator != null) 
						{
							ntImpersonator.Dispose();
						}
					}
				}
			}

			//Root level in connection
			XmlDocument defaultFileList = null;
			// GetDefaultRoot finds or creates this machine's top-level directory, and listing that
			// ID gives one node per backed-up root folder.
			try
			{
				defaultFileList = GetFileList(GetDefaultRoot());
			}
			catch (CommunicationException)
			{
				// A communication failure counts as a failed sync. Both catch paths return false
				// before the resume document is touched.
				failedSyncs++;
				running = false;
				return false;
			}
			catch (Exception ex)
			{
				Log.Instance.WriteLine(LogLevel.Critical, ex.Message);
				running = false;
				return false;
			}

			try
			{
				if (defaultFileList != null)
				{
					// The privileges are held again for the real sync, since the earlier block
					// released them on dispose.
					using (new NtPrivileges(NtPrivilege.SeBackupPrivilege | NtPrivilege.SeRestorePrivilege))
					{
						SynchRoots(defaultFileList);
					}
				}
			}
			catch (Exception ex)
			{
				running = false;
				Log.Instance.WriteLine(LogLevel.Critical, ex.Message);
				throw;
			}
			finally
			{
				// Runs whether SynchRoots returns, stops on abort or throws.
				VSSManager.Instance.CloseAll();
			}

			// An existing fileList is emptied with RemoveAll, which also drops its attributes, and
			// then holds one encoded file element per failed path. Example: failures on
			// "C:\Data\a.txt" and "C:\Data\Sub\" give two elements, and the next run visits only
			// those.
			if (failList.Keys.Count > 0)
			{
				if (resumeDoc.DocumentElement["fileList"] == null)
				{
					resumeDoc.DocumentElement.AppendChild(resumeDoc.CreateElement("fileList"));
				}
				else
					resumeDoc.DocumentElement["fileList"].RemoveAll();

				foreach (string file in failList.Keys)
				{
					XmlElement fileElement = resumeDoc.CreateElement("file");
					fileElement.InnerText = StringCryptoHelper.EncodeString(file);
					resumeDoc.DocumentElement["fileList"].AppendChild(fileElement);
				}				
			}

			running = false;
			// An abort that stops between files adds no failure, so such a run still returns true
			// if nothing had failed before it.
			return (failedSyncs == 0);
		}

		/// <summary>
		/// A failure records the path once. A success removes the path only from retryList, never
		/// from failList, and that narrows what ExaminePath accepts for the rest of the run.
		/// </summary>
		private void MarkFile(bool failed, string fullPath, Exception exception)
		{
			if (failed)
			{
				if (!failList.ContainsKey(fullPath))
					failList.Add(fullPath, exception);
			}
			else
			{
				if (retryList.Contains(fullPath))
					retryList.Remove(fullPath);
			}
		}

		/// <summary>
		/// Outside retry mode every path is accepted. In retry mode a path is accepted when some
		/// retry entry lies at or beneath it, or lies within a retry folder. Example: retry
		/// "C:\Data\a.txt" accepts "C:\Data\" and the file itself; retry "C:\Data\Sub\" accepts
		/// "C:\Data\Sub\x.txt".
		/// </summary>
		private bool ExaminePath(string fullPath)
		{
			if (!retrying)
				return true;

			// The backslash that marks a folder stands for the system's separator when paths are compared.
			Func<string, string> normalizeFolder = p => p.EndsWith(@"\") ? p.Substring(0, p.Length - 1) + Path.DirectorySeparatorChar : p;
			// Both sides of the folder comparison pass through the same normalisation; where the
			// separator is a backslash, the string is unchanged.
			fullPath = normalizeFolder(fullPath);
			foreach (string file in retryList)
			{
				//File
				if (!file.EndsWith(@"\"))
				{
					//Retry file or folder
					if (file.Length >= fullPath.Length && file.StartsWith(fullPath))
					{
						return true;
					}
				}
				//Folder
				else
				{
					//Retry folder or file inside folder
					if (fullPath.StartsWith(normalizeFolder(file)))
						return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Opening with FileShare.ReadWrite lets the hash be read even while another process holds
		/// the file open for writing. The result is compared with the server's checksum attribute,
		/// or used as the upload hash when crypto is off.
		/// </summary>
		private string ComputeHash(string fullName)
		{
			string checksum = string.Empty;

			using (FileStream fileStream = FileSystemHelper.Open(fullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				checksum = Welmelio.Common.Hash.GetMD5Hash(fileStream);
			}
			return checksum;
		}

		/// <summary>
		/// A null parentID lists the top level, as GetDefaultRoot uses it. The ShadowHandler is
		/// built before incomplete entries are removed from the same document.
		/// </summary>
		private XmlDocument GetFileList(ulong? parentID)
		{
			XmlDocument fileList = Communicator.GetFileList(DateTime.Now, parentID);

			if (shadowHandler != null)
				shadowHandler.Dispose();
			shadowHandler = new ShadowHandler(fileList);

			// Entries whose upload never completed are dropped, so the file looks absent and is
			// uploaded again as new. Example: a node with complete='false' for "a.txt" makes
			// SynchNode call SynchNewFile for it.
			XmlNodeList incompleteEntries = fileList.SelectNodes("descendant::file[@complete='false']");
			foreach (XmlNode incompleteEntry in incompleteEntries)
			{
				if (incompleteEntry.ParentNode != null)
					incompleteEntry.ParentNode.RemoveChild(incompleteEntry);
			}
			return fileList;
		}

		/// <summary>
		/// The machine's GUID in brace format, encoded, names its top-level directory. An existing
		/// ID is parsed from fileListId; otherwise one is created. Every call fetches the top-level
		/// listing again and so replaces shadowHandler.
		/// </summary>
		private ulong GetDefaultRoot()
		{
			string hostname = StringCryptoHelper.EncodeString(
				CoreSettings.Instance.GetGuid().ToString("B"));

			XmlDocument fileList = GetFileList(null);
			// The encoded name is placed straight inside a single-quoted XPath literal.
			XmlNode directoryNode = fileList["filelist"].SelectSingleNode("child::directory[@name='"+hostname+"']");
			if (directoryNode != null)
			{
				if (directoryNode.Attributes["fileListId"] != null)
					return UInt64.Parse(directoryNode.Attributes["fileListId"].Value);
			}
			return Communicator.CreateDirectory(hostname, null);
		}

		/// <summary>
		/// Two passes. The first goes over the server's roots: roots matching a configured folder
		/// are synced, and unmatched roots are deleted. The second goes over configured folders
		/// that have no server root yet and creates them through SynchNewDirectory with a null
		/// parent. Abort is checked before each root in both passes.
		/// </summary>
		private void SynchRoots(XmlDocument fileList)
		{
			foreach (XmlNode rootDirNode in fileList["filelist"].SelectNodes("child::directory"))
			{
				if (abort)
					return;

				string folderName = StringCryptoHelper.DecodeString(rootDirNode.Attributes["name"].Value);
				ulong folderId = UInt64.Parse(rootDirNode.Attributes["fileListId"].Value);

				// Roots are matched to settings by exact, case-sensitive equality of the decoded
				// name and FolderName.
				FolderSettings settings = folderSettingsList.Find(delegate (FolderSettings other) { return other.FolderName == folderName; });

				if (settings != null)
				{
					// Roots are passed to ExaminePath in folder form, with a trailing backslash.
					if (ExaminePath(folderName + @"\"))
					{
						if ((settings.Options & FolderOptions.NetworkFolder) == FolderOptions.NetworkFolder ||
								(settings.Options & FolderOptions.RedirectedFolder) == FolderOptions.RedirectedFolder)
						{
							if (settings.UserName != string.Empty)
							{
								string userName = settings.UserName;
								string password = settings.Password;
								string domain = FileSystemHelper.GetDomainName(folderName);

								// The impersonation covers the whole recursive sync of this root.
								// Only this branch catches COMException; in the other branches
								// exceptions reach Synchronize, which logs and rethrows them.
								using (new NtImpersonator(userName, domain, password))
								{
									try
									{
										if (FileSystemHelper.Exists(folderName))
										{
											SynchNode(FileSystemHelper.GetDirectory(folderName), folderId, settings);
										}
									}
									catch (COMException ex)
									{
										failedSyncs++;
										skippedFolders++;
										MarkFile(true, folderName + @"\", ex);
										Log.Instance.WriteLine(LogLevel.Critical, "Åtkomst till katalogen \"" + folderName + "\" nekad.");
									}
								}
							}
							else
							{
								if (FileSystemHelper.Exists(folderName))
								{
									SynchNode(FileSystemHelper.GetDirectory(folderName), folderId, settings);
								}
							}
						}
						else
						{
							if (FileSystemHelper.Exists(folderName))
							{
								SynchNode(FileSystemHelper.GetDirectory(folderName), folderId, settings);
							}
						}
					}
				}
				else 
				{
					// A server root with no configured folder is counted as removed, even in
					// simulate mode when no delete is sent.
					if (ExaminePath(folderName + @"\"))
					{
						try 
						{
							Log.Instance.WriteLine(LogLevel.Debug, "Tar bort inaktuell katalog \"" + folderName + "\"");
							if (!simulate)
								Communicator.DeleteEntry(folderId);
							removedFolders++;
						}
						catch (CommunicationException)
						{
							Log.Instance.WriteLine(LogLevel.Critical, "Kunde inte ta bort inaktuell katalog \"" + folderName + "\"");
							failedSyncs++;
						}
					}
				}
			}

			//Search for new filter roots
			//Iterate all folders
			//Check all folders against filelist entries
			//If there is a folder witout an entry then create entry
			//recurse entry

			foreach (FolderSettings settings in folderSettingsList)
			{
				// Second pass: a configured folder whose decoded name matches no server root is
				// new and gets created here.
				bool directoryExists = false;

				if (abort)
					return;

				if (ExaminePath(settings.FolderName+@"\"))
				{
					foreach (XmlNode rootDirNode in fileList["filelist"].SelectNodes("child::directory"))
					{
						if (settings.FolderName == StringCryptoHelper.DecodeString(rootDirNode.Attributes["name"].Value) )
						{
							directoryExists = true;
							break;
						}
					}

					if (!directoryExists)
					{
						if ((settings.Options & FolderOptions.NetworkFolder) == FolderOptions.NetworkFolder ||
								(settings.Options & FolderOptions.RedirectedFolder) == FolderOptions.RedirectedFolder)
						{
							if (settings.UserName != string.Empty)
							{
								string userName = settings.UserName;
								string password = settings.Password;
								string domain = FileSystemHelper.GetDomainName(settings.FolderName);

								using (new NtImpersonator(userName, domain, password))
								{
									try
									{
										if (FileSystemHelper.Exists(settings.FolderName))
										{
											FileSystemEntry directory = FileSystemHelper.GetEntry(settings.FolderName);
											// Here only reparse points are excluded; the two
											// branches below also exclude encrypted directories.
											if ((directory.Attributes & System.IO.FileAttributes.ReparsePoint) != System.IO.FileAttributes.ReparsePoint)
												SynchNewDirectory(directory, null, settings);
										}
										else
										{
											// A configured folder missing on disk only produces a
											// warning and is not counted as a failure.
											Log.Instance.WriteLine(LogLevel.Warning, "Katalogen \"" + settings.FolderName + "\" finns inte lokalt.");
										}
									}
									catch (COMException ex)
									{
										failedSyncs++;
										skippedFolders++;
										MarkFile(true, settings.FolderName + @"\", ex);
										Log.Instance.WriteLine(LogLevel.Critical, "Åtkomst till katalogen \"" + settings.FolderName + "\" nekad.");
									}
									catch (System.UnauthorizedAccessException ex)
									{
										failedSyncs++;
										skippedFolders++;
										MarkFile(true, settings.FolderName + @"\", ex);
										Log.Instance.WriteLine(LogLevel.Critical, "Åtkomst till katalogen \"" + settings.FolderName + "\" nekad.");
									}
								}
							}
							else
							{
								try
								{
									if (FileSystemHelper.Exists(settings.FolderName))
									{
										FileSystemEntry directory = FileSystemHelper.GetEntry(settings.FolderName);
										if ((directory.Attributes & FileAttributes.Encrypted) != FileAttributes.Encrypted &&
											(directory.Attributes & System.IO.FileAttributes.ReparsePoint) != System.IO.FileAttributes.ReparsePoint)
											SynchNewDirectory(directory, null, settings);
									}
									else
									{
										Log.Instance.WriteLine(LogLevel.Warning, "Katalogen \"" + settings.FolderName + "\" finns inte lokalt.");
									}
								}
								catch (COMException ex)
								{
									failedSyncs++;
									skippedFolders++;
									MarkFile(true, settings.FolderName + @"\", ex);
									Log.Instance.WriteLine(LogLevel.Critical, "Åtkomst till katalogen \"" + settings.FolderName + "\" nekad.");
								}
								catch (System.UnauthorizedAccessException ex)
								{
									failedSyncs++;
									skippedFolders++;
									MarkFile(true, settings.FolderName + @"\", ex);
									Log.Instance.WriteLine(LogLevel.Critical, "Åtkomst till katalogen \"" + settings.FolderName + "\" nekad.");
								}
							}
						}
						else
						{
							try
							{
								if (FileSystemHelper.Exists(settings.FolderName))
								{
									FileSystemEntry directory = FileSystemHelper.GetEntry(settings.FolderName);
									if ((directory.Attributes & FileAttributes.Encrypted) != FileAttributes.Encrypted && 
											(directory.Attributes & System.IO.FileAttributes.ReparsePoint) != System.IO.FileAttributes.ReparsePoint)
										SynchNewDirectory(directory, null, settings);
								}
								else
								{
									Log.Instance.WriteLine(LogLevel.Warning, "Katalogen \"" + settings.FolderName + "\" finns inte lokalt.");
								}
							}
							catch (COMException ex)
							{
								failedSyncs++;
								skippedFolders++;
								MarkFile(true, settings.FolderName+@"\", ex);
								Log.Instance.WriteLine(LogLevel.Critical, "Åtkomst till katalogen \"" + settings.FolderName + "\" nekad.");
							}
							catch (System.UnauthorizedAccessException ex)
							{
								failedSyncs++;
								skippedFolders++;
								MarkFile(true, settings.FolderName + @"\", ex);
								Log.Instance.WriteLine(LogLevel.Critical, "Åtkomst till katalogen \"" + settings.FolderName + "\" nekad.");
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Fetches the remote listing first, before the abort check, which also replaces
		/// shadowHandler. It then handles local files, deletes unmatched remote files, handles
		/// subdirectories and deletes unmatched remote directories, in that order. Matched nodes
		/// have their synchstate attribute set to "done", so whatever still reads "none" is
		/// deleted. Encrypted or reparse-point directories are neither read nor pruned.
		/// </summary>
		private void SynchNode(FileSystemEntry localDirectory, ulong parentID, FolderSettings folderSettings)
		{
			XmlDocument fileList = GetFileList(parentID);

			if (abort)
				return;

			if (!ExaminePath(localDirectory.FullName+@"\"))
				return;

			if ((localDirectory.Attributes & FileAttributes.Encrypted) != FileAttributes.Encrypted &&
				(localDirectory.Attributes & System.IO.FileAttributes.ReparsePoint) != System.IO.FileAttributes.ReparsePoint)
			{

				List<FileSystemEntry> files;
				List<FileSystemEntry> dirs;

				try
				{
					// Non-recursive listing; this method does the recursion itself through
					// SynchNode.
					files = FileSystemHelper.GetFiles(localDirectory.FullName, false, false);
					dirs = FileSystemHelper.GetDirectories(localDirectory.FullName, false, false);
				}
				catch (System.UnauthorizedAccessException)
				{
					failedSyncs++;
					skippedFolders++;
					Log.Instance.WriteLine(LogLevel.Critical, "Åtkomst till filer i katalogen \""+ localDirectory.FullName+"\" nekad");

					return;
				}
			
				foreach (FileSystemEntry localFile in files)
				{
					if (abort)
						return;

					// Re-checking drops entries removed since the listing; an exception from the
					// check is ignored and processing goes on.
					try
					{
						if (!FileSystemHelper.Exists(localFile.FullName))
							continue;
					}
					catch (Exception)
					{
					}

					//Check for filters on file level
					if (!Filter.FileValid(localFile.FullName, folderSettings, globalSettings))
					{
						filteredFiles++;
						continue;
					}

					// Counted for progress before matching, whether the file is later uploaded,
					// skipped or left as is.
					inspectedCount++;
					inspectedSize += localFile.Size;

					XmlNode remoteFileNode = fileList["filelist"].SelectSingleNode("child::file[@name='" + StringCryptoHelper.EncodeString(localFile.Name) + "']");

					// Three cases: no remote node means a new file, a remote node means a known
					// file, and an encrypted or reparse-point file is skipped whatever the server
					// holds.
					if (remoteFileNode == null && 
						(localFile.Attributes & FileAttributes.Encrypted) != FileAttributes.Encrypted &&
							(localFile.Attributes & System.IO.FileAttributes.ReparsePoint) != System.IO.FileAttributes.ReparsePoint)
					{
						SynchNewFile(localFile, parentID, folderSettings);
					}
					else if (remoteFileNode != null && 
						(localFile.Attributes & FileAttributes.Encrypted) != FileAttributes.Encrypted &&
						(localFile.Attributes & System.IO.FileAttributes.ReparsePoint) != System.IO.FileAttributes.ReparsePoint)
					{
						SynchKnownFile(localFile, parentID, folderSettings, remoteFileNode);
						// Marked even when SynchKnownFile returns early, for example when
						// ExaminePath rejects the path during a retry, so the remote copy is kept.
						remoteFileNode.Attributes["synchstate"].Value = "done";
					}
					else
					{
						Log.Instance.WriteLine(LogLevel.Debug, "Hoppar över virtuell/krypterad fil \"" + localFile.FullName + "\"");
						skippedFiles++;
						continue;
					}
				}

				// Any unmatched files should be deleted
				foreach (XmlNode unmatchedFile in fileList["filelist"].SelectNodes("child::file[@synchstate='none']"))
				{
					if (abort)
						return;

					string fileName = StringCryptoHelper.DecodeString(unmatchedFile.Attributes["name"].Value);
					// Remote names are joined to the local directory with a backslash to form the
					// path checked against retry entries.
					string fullName = localDirectory.FullName + @"\" + fileName;
					ulong fileID = UInt64.Parse(unmatchedFile.Attributes["fileListId"].Value);

					//Check to see if we have a shadowed file
					if (ShadowHandler.IsShadow(fileName))
					{
						fullName = localDirectory.FullName + @"\" +
							ShadowHandler.GetFileName(fileName);
						if (FileSystemHelper.Exists(fullName))
							continue;
						else
							//Delete shadow reference
							shadowHandler.RemoveShadow(ShadowHandler.GetFileName(fileName));
					}
					
					if (ExaminePath(fullName))
					{
						try 
						{
							Log.Instance.WriteLine(LogLevel.Debug, "Tar bort inaktuell fil \""+fullName+"\"");
							if (!simulate)
								Communicator.DeleteEntry(fileID);
							removedFiles++;
						}
						catch (CommunicationException)
						{
							Log.Instance.WriteLine(LogLevel.Critical, "Kunde inte ta bort inaktuell fil \""+fullName+"\"");
							failedSyncs++;
						}
					}
				}

				// Subdirectories are created or recursed only when IncludeSubDirs is set; without
				// it, remote subdirectories stay at 'none' and are deleted by the pass below.
				foreach (FileSystemEntry localDir in dirs)
				{
					if (abort)
						return;

					try
					{
						if (!FileSystemHelper.Exists(localDir.FullName))
							continue;
					}
					catch (Exception)
					{
					}

					//Check for filters on file level
					if (!Filter.FileValid(localDir.FullName, folderSettings, globalSettings))
					{
						filteredFolders++;
						continue;
					}
				
					XmlNode remoteDirNode = fileList["filelist"].SelectSingleNode("child::directory[@name='" + StringCryptoHelper.EncodeString(localDir.Name) + "']");

					if (remoteDirNode == null && 
						(localDir.Attributes & FileAttributes.Encrypted) != FileAttributes.Encrypted &&
						(localDir.Attributes & System.IO.FileAttributes.ReparsePoint) != System.IO.FileAttributes.ReparsePoint)
					{
						if ((folderSettings.Options & FolderOptions.IncludeSubDirs) == FolderOptions.IncludeSubDirs)
							SynchNewDirectory(localDir, parentID, folderSettings);
					}
					else if (remoteDirNode != null && 
						(localDir.Attributes & FileAttributes.Encrypted) != FileAttributes.Encrypted &&
						(localDir.Attributes & System.IO.FileAttributes.ReparsePoint) != System.IO.FileAttributes.ReparsePoint)
					{
						if ((folderSettings.Options & FolderOptions.IncludeSubDirs) == FolderOptions.IncludeSubDirs)
						{
							//...and the recurse
							SynchNode(localDir, UInt64.Parse(remoteDirNode.Attributes["fileListId"].Value), folderSettings);
							remoteDirNode.Attributes["synchstate"].Value ="done";
						}
					}
					else
					{
						Log.Instance.WriteLine(LogLevel.Debug, "Hoppar över virtuell/krypterad katalog \"" + localDir.FullName + "\"");
						skippedFolders++;
						continue;
					}
				}

				// Any unmatched directories should be deleted
				foreach (XmlNode unmatchedDir in fileList["filelist"].SelectNodes("child::directory[@synchstate='none']"))
				{
					if (abort)
						return;

					string fullName = localDirectory.FullName + @"\" + StringCryptoHelper.DecodeString(unmatchedDir.Attributes["name"].Value);
					ulong fileID = UInt64.Parse(unmatchedDir.Attributes["fileListId"].Value);

					if (ExaminePath(fullName + @"\"))
					{
						try 
						{
							Log.Instance.WriteLine(LogLevel.Debug, "Tar bort inaktuell katalog \""+fullName+"\"");
							if (!simulate)
								Communicator.DeleteEntry(fileID);
							removedFolders++;
						}
						catch (CommunicationException)
						{
							Log.Instance.WriteLine(LogLevel.Debug, "Kunde inte ta bort inaktuell katalog \""+fullName+"\"");
							failedSyncs++;
						}
					}
				}
			}
			//We are about to leave a directory, so remove the retryItem if there is one
			MarkFile(false, localDirectory.FullName+ @"\",null);
		}

		/// <summary>
		/// A root (null parent) is created under the default root and named by its full path; a
		/// subdirectory is named by its Name under parentID. SynchNode then fills the new
		/// directory. If creation fails, the folder is marked failed and nothing beneath it is
		/// visited.
		/// </summary>
		private void SynchNewDirectory(FileSystemEntry directory, ulong? parentID, FolderSettings folderSettings)
		{
			if (abort)
				return;

			if (!ExaminePath(directory.FullName+@"\"))
				return;

			Log.Instance.WriteLine(LogLevel.Debug, "Skapar ny katalog \"" + directory.FullName + "\" på server");

			ulong newDirectoryID;

			try
			{
				if (!parentID.HasValue)
				{
					if (simulate)
						newDirectoryID = (ulong)randomizer.Next();
					else
						newDirectoryID = Communicator.CreateDirectory(StringCryptoHelper.EncodeString(directory.FullName), GetDefaultRoot());
				}
				else
				{
					if (simulate)
						newDirectoryID = (ulong)randomizer.Next();
					else
						newDirectoryID = Communicator.CreateDirectory(StringCryptoHelper.EncodeString(directory.Name), parentID);
				}
				newFolders++;
			}
			catch (CommunicationException ex)
			{
				Log.Instance.WriteLine(LogLevel.Critical, "Kunde inte skapa katalog på server");
				failedSyncs++;
				MarkFile(true, directory.FullName+@"\", ex);
				return;
			}

			SynchNode(directory, newDirectoryID, folderSettings);
			MarkFile(false, directory.FullName+@"\", null);
		}

		/// <summary>
		/// The first attempt uploads the live file. On failure the file is already counted and
		/// marked failed; unless this is a retry run, VSS is off or the folder is network or
		/// redirected, a second attempt uploads from a shadow copy. A successful shadow attempt
		/// raises shadowedFiles, not newFiles.
		/// </summary>
		private void SynchNewFile(FileSystemEntry file, ulong parentID, FolderSettings folderSettings)
		{
			bool doRetry = false;

			if (abort)
				return;

			if (!ExaminePath(file.FullName))
				return;

			OnStatusMessage("Hanterar fil \"" + file.FullName + "\"");

			Log.Instance.WriteLine(LogLevel.Debug,"Skapar ny fil \""+file.FullName+"\" på server");

			try
			{
				UploadFileContent(file, null, parentID, folderSettings, null);
				newFiles++;
			}
			catch (Exception ex)
			{
				Log.Instance.WriteLine(LogLevel.Critical, "Åtkomst till filen \"" + file.FullName + "\" nekad", ex);
				failedSyncs++;
				MarkFile(true, file.FullName, ex);

				if (!retrying && SettingsManager.UseVSS &&
					(folderSettings.Options & FolderOptions.NetworkFolder) != FolderOptions.NetworkFolder &&
					(folderSettings.Options & FolderOptions.RedirectedFolder) != FolderOptions.RedirectedFolder)
				{
					Log.Instance.WriteLine(LogLevel.Debug, "Fil skuggkopieras och läggs till i lista för omförsök");

					doRetry = true;
				}
			}

			//If failed, try to shadowcopy it
			if (doRetry)
			{
				try
				{
					FileSystemEntry shadowEntry = VSSManager.Instance.GetFileSystemEntry(file, true);

					//try once more
					UploadFileContent(file, shadowEntry, parentID, folderSettings, null);
					shadowedFiles++;
				}
				//Dont add this file to the failedlist, its most likely a any deleted file
				catch (FileNotFoundException)	
				{
				}
				catch (Exception ex)
				{
					skippedFiles++;
					Log.Instance.WriteLine(LogLevel.Debug, "Skuggkopia misslyckades, försöker igen senare", ex);
				}
			}
		}

		/// <summary>
		/// The remote date is read as UTC by appending "Z". Hashing and upload happen only when the
		/// remote date is older than the local last-write time. Example: a remote date ten minutes
		/// before the local write time triggers the hash check; an equal or later one returns
		/// without work.
		/// </summary>
		private void SynchKnownFile(FileSystemEntry file, ulong parentID, FolderSettings folderSettings, XmlNode fileNode)
		{
			if (abort)
				return;

			if (!ExaminePath(file.FullName))
				return;

			OnStatusMessage("Hanterar fil \"" + file.FullName + "\"");

			DateTime remoteModified;

			try
			{
				remoteModified = DateTime.Parse(fileNode.Attributes["date"].Value + "Z").ToUniversalTime();
			}
			catch (Exception ex)
			{
				//This is actually never reachable as long as server-time is in UTC (GMT) format
				MarkFile(true, file.FullName, ex);
				failedSyncs++;
				skippedFiles++;
				Log.Instance.WriteLine(LogLevel.Critical, "Kunde ej tolka datum för filen");
				return;
			}

			//Check modified time first to optimize
			if (remoteModified < file.LastWriteTimeUtc)
			{
				//File has been updated, compute hash now
				FileSystemEntry shadowEntry = null;
				string localhash = string.Empty;

				try
				{
					localhash = ComputeHash(file.FullName);
				}
				catch (Exception ex)
				{
					failedSyncs++;

					localhash = string.Empty;
					MarkFile(true, file.FullName, ex);
					Log.Instance.WriteLine(LogLevel.Critical, "Åtkomst till filen \"" + file.FullName + "\" nekad", ex);
				}

				//Check to see if computing the hash was successful and em dont use VSS if network fil or vss not activated
				if (localhash == string.Empty)
				{
					if (!retrying && SettingsManager.UseVSS &&
						(folderSettings.Options & FolderOptions.NetworkFolder) != FolderOptions.NetworkFolder &&
						(folderSettings.Options & FolderOptions.RedirectedFolder) != FolderOptions.RedirectedFolder)
					{
						Log.Instance.WriteLine(LogLevel.Debug, "Fil skuggkopieras och läggs till i lista för omförsök");

						//try using shadowcopy
						try
						{
							//Create a shadow copy and try again
							shadowEntry = VSSManager.Instance.GetFileSystemEntry(file, true);
							localhash = ComputeHash(shadowEntry.FullName);
						}
						catch (FileNotFoundException)
						{
							//If file not found, we cannot compute hash
							//Set hash to remote hash so we dont update the file
							localhash = fileNode.Attributes["checksum"].Value;
						}
						catch (Exception)
						{
							//This is no critical error since we will retry this update
							Log.Instance.WriteLine(LogLevel.Debug, "Skuggkopia misslyckades, försöker igen senare");
							skippedFiles++;
							return;
						}
					}
					else
					{
						//No shadowcopy either because of setting or network files
						return;
					}
				}

				//actually compare remote hash with local hash
				if (localhash != fileNode.Attributes["checksum"].Value)
				{
					Log.Instance.WriteLine(LogLevel.Debug, "Synkroniserar förändrad fil \"" + file.FullName + "\"");
					changedFiles++;

					//transmit the new version of file
					try
					{
						UploadFileContent(file, shadowEntry, parentID, folderSettings, UInt64.Parse(fileNode.Attributes["fileListId"].Value));
						if (shadowEntry != null)
							shadowedFiles++;
					}
					catch (Exception ex)
					{
						// Counted and marked for retry like a failed new file, unless the failed
						// hash above already counted it; changedFiles was already raised.
						Log.Instance.WriteLine(LogLevel.Debug, "Fel när fildata skulle sickas", ex);
						if (shadowEntry == null)
							failedSyncs++;
						MarkFile(true, file.FullName, ex);
					}
				}
			}
		}

		/// <summary>
		/// Builds a work file in TempPath under one fixed name. With crypto on and a non-empty
		/// file, it is encrypted and maybe compressed, and its checksum comes from EncryptFile;
		/// otherwise it is a plain copy hashed with MD5. The entry is then registered with
		/// ChangeFile when a fileID exists or CreateFile otherwise, and the returned ID receives
		/// the data in 256 KiB chunks.
		/// </summary>
		private void UploadFileContent(FileSystemEntry file, FileSystemEntry shadowFile, ulong parentID, FolderSettings folderSettings, ulong? fileID)
		{
			FileSystemEntry localFile = null;
			FileSystemEntry originalFile = null;
			string fileName = StringCryptoHelper.EncodeString(file.Name);
			string hash = "0";
			long orgSize = 0;
			long compSize = 0;
			string workFileName = SettingsManager.TempPath +"WelmelioWork.tmp";

			if (abort)
				return;

			//Use the shadow if its available
			if (shadowFile != null)
			{
				originalFile = shadowFile;
				fileName = StringCryptoHelper.EncodeString(ShadowHandler.GetShadowName(file.Name));
				fileID = shadowHandler.GetShadowFileID(file.Name);
			}
			else
				originalFile = file;

			//Remember size and create workfile
			orgSize = originalFile.Size;
			compSize = orgSize;

			try 
			{
				// A leftover work file is made writable and deleted first, because every upload
				// reuses the same path.
				if (FileSystemHelper.Exists(workFileName))
				{
					localFile = FileSystemHelper.GetFile(workFileName);
					if ((localFile.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
						localFile.Attributes &= ~FileAttributes.ReadOnly;
					FileSystemHelper.Delete(workFileName);
				}

				// Zero-byte files are never encrypted; they take the copy branch.
				if (SettingsManager.UseCrypto && originalFile.Size > 0)
				{
					//Check if its suitable to compress file
					bool doCompress = ShouldCompress(originalFile);

					byte[] checksum = FileCryptoHelper.EncryptFile(
						SettingsManager.Crypto, 
						originalFile .FullName,
						workFileName, doCompress);
					localFile = FileSystemHelper.GetFile(workFileName);

					StringBuilder checksumBuilder = new StringBuilder();
					// Each checksum byte becomes two lowercase hex digits, so a 16-byte checksum
					// gives 32 characters.
					foreach (byte checksumByte in checksum)
						checksumBuilder.Append(checksumByte.ToString("x2"));
					hash = checksumBuilder.ToString();
					compSize = localFile.Size;
				}
				else
				{
					FileSystemHelper.Copy(originalFile.FullName, workFileName, true);
					localFile = FileSystemHelper.GetFile(workFileName);
					compSize = localFile.Size;
					hash = ComputeHash(workFileName);
				}
			}
			catch (Exception ex)
			{
				Log.Instance.WriteLine(LogLevel.Critical, "Fel vid skapande av temporär arbetsfil; " + ex.Message);
				// Rethrown so the caller counts and marks the file as failed.
				throw;
			}

			if (!simulate)
			{
				try
				{
					if (fileID.HasValue)
						fileID = Communicator.ChangeFile(fileID.Value, orgSize, compSize, hash);
					else
						fileID = Communicator.CreateFile(fileName, parentID, orgSize, compSize, hash);
				}
				catch (CommunicationException ex)
				{
					if (fileID.HasValue)
						Log.Instance.WriteLine(LogLevel.Critical, "Kunde inte uppdatera filen \"" + file.FullName + "\" på server", ex);
					else
						Log.Instance.WriteLine(LogLevel.Critical, "Kunde inte skapa filen \"" + file.FullName + "\" på server", ex);
					throw;
				}

				// A zero-size work file still gets a server entry, but no chunks are sent.
				if (compSize > 0)
				{
					FileStream content = null;

					try
					{
						content = FileSystemHelper.Open(workFileName, FileMode.Open, FileAccess.Read, FileShare.Read);				
						byte[] buffer = new byte[256 * 1024];

						long pos = 0;
						int length = 0;

						while ((length = content.Read(buffer, 0, buffer.Length)) != 0)
						{
							// An abort mid-upload deletes the work file, counts a failure and
							// returns normally.
							if (abort)
							{
								content.Close();										
								content.Dispose();										
								FileSystemHelper.Delete(workFileName);
								failedSyncs++;
								return;
							}

							//Retry if failure
							int retryCounter = 2;	//Numer of retries
							while (true)
							{
								try
								{
									// The end offset is inclusive. Example: 600 KiB (614400 bytes)
									// goes as 0–262143, 262144–524287, then 524288–614399.
									Communicator.UploadFileChunk(fileID.Value, pos, pos+length-1, buffer, length);
									break;
								}
								catch (CommunicationException ex)
								{
									if (retryCounter-- > 0)
									{
										Log.Instance.WriteLine(LogLevel.Critical, "Försöker ladda fildata igen.\n");
										continue;
									}
									else
									{
										content.Close();										
										content.Dispose();										
										FileSystemHelper.Delete(workFileName);
										Log.Instance.WriteLine(LogLevel.Critical, 
											"Kommunikationsfel, kunde inte ladda upp fil.\n", ex);
										throw;										
									}
								}
							}
							pos += length;
							// Stops once compSize bytes are sent, even if the stream could still
							// return more.
							if (pos >= compSize)
								break;
						}
						content.Close();										
						content.Dispose();									
					}
					catch (Exception ex)
					{
						if (content != null)
						{
							content.Close();										
							content.Dispose();										
							FileSystemHelper.Delete(workFileName);
						}
						Log.Instance.WriteLine(LogLevel.Critical, "Kunde inte ladda upp fil", ex);
						throw;
					}
				}
			}

			// The work file is removed in simulate mode too, where it was built but never sent.
			FileSystemHelper.Delete(workFileName);

			//If we synced the original file, remove it from retrylist
			if (shadowFile == null)
			{
				MarkFile(false, file.FullName, null);
				shadowHandler.RemoveShadow(file.Name);
			}			
		}

		/// <summary>
		/// Files up to 32 KiB (32768 bytes) are never compressed, and neither are the listed
		/// archive, image and video extensions, compared in lower case. Example: a 40 KiB
		/// "Photo.JPG" gives ".jpg" and returns false.
		/// </summary>
		private bool ShouldCompress(FileSystemEntry file)
		{
			//Exceptions
			string extension = FileSystemHelper.GetExtension(file.Name.ToLowerInvariant());
			if (file.Size <= 32*1024)
				return false;

			if (extension == ".zip" || extension == ".rar" ||
				extension == ".jpg" || extension == ".jpeg" ||
				extension == ".mpg" || extension == ".mpeg" ||
				extension == ".avi" ||
				extension == ".mkv")
				return false;

			//Default to compress
			return true;
		}

		#endregion

		/// <summary>
		/// Must follow a Synchronize call, since failList is created there. The counters come from
		/// that run.
		/// </summary>
		internal void AddReportSection(SynchReport report)
		{
			ReportSection section = report.CreateSection(
				"Filhantering", 
				"Denna sektion tillhör säkerhetskopiering av filer.");
			report.AppendReportSection(section);

			section.AppendResult(section.CreateResult("Bevakade kataloger", "", nrOfFoldersUnderSync));
			section.AppendResult(section.CreateResult("Bevakade filer", "", nrOfFilesUnderSync));
			section.AppendResult(section.CreateResult("Modifierade filer", "", changedFiles));
			section.AppendResult(section.CreateResult("Nya kataloger", "", newFolders));
			section.AppendResult(section.CreateResult("Nya filer", "", newFiles));
			section.AppendResult(section.CreateResult("Borttagna kataloger", "", removedFolders));
			section.AppendResult(section.CreateResult("Borttagna filer", "", removedFiles));
			section.AppendResult(section.CreateResult("Ignorerade kataloger", "", skippedFolders));
			section.AppendResult(section.CreateResult("Ignorerade filer", "", skippedFiles));
			section.AppendResult(section.CreateResult("Filtrerade kataloger", "", filteredFolders));
			section.AppendResult(section.CreateResult("Filtrerade individuella filer", "", filteredFiles));
			section.AppendResult(section.CreateResult("Skuggkopierade filer", "", shadowedFiles));
			section.AppendResult(section.CreateResult("Misslyckade synkroniseringar", "", failedSyncs));

			//Add details in report
			foreach (string file in failList.Keys)
			{
				Exception ex = failList[file];

				ReportDetail.SeverityLevel severityLevel;
				int resultCode = 0;
				string resultString;
				string detailString;

				// Each failure maps to a severity and result code: access errors give 11 with
				// Error, missing files or folders give 12 with Notice, communication errors give
				// 13 with Error, and anything else gives 10 with Error.
				if (ex is AccessViolationException || ex is UnauthorizedAccessException)
				{
					severityLevel = ReportDetail.SeverityLevel.Error;
					resultCode = 11;
					resultString = "Filåtkomst nekad";
					detailString = "Åtkomst till filen \"" + file + "\" nekad, orsak:" + Environment.NewLine +
						"(" + ex.GetType() + ") " + ex.Message;
				}
				else if (ex is FileNotFoundException || ex is DirectoryNotFoundException)
				{
					severityLevel = ReportDetail.SeverityLevel.Notice;
					resultCode = 12;
					resultString = "Kunde inte hitta fil";
					detailString = "Kunde inte hitta filen \"" + file + "\", orsak:" + Environment.NewLine  +
						"(" + ex.GetType() + ") " + ex.Message;
				}
				else if (ex is CommunicationException)
				{
					severityLevel = ReportDetail.SeverityLevel.Error;
					resultCode = 13;
					resultString = "Kommunikationsfel";
					detailString = "Kunde inte synkronisera filen \"" + file + "\", orsak: " + Environment.NewLine +
						"(" + ex.GetType() + ") " + ex.Message;
				}
				else
				{
					severityLevel = ReportDetail.SeverityLevel.Error;
					resultCode = 10;
					resultString = "Ospecificerat fel";
					detailString = "Kunde inte synkronisera filen \"" + file + "\", orsak: " + Environment.NewLine +
						"(" + ex.GetType() + ") " + ex.Message;
				}

				section.AppendDetail(section.CreateDetail(
					ReportDetail.DetailType.Failure,
					severityLevel,
					resultCode,
					resultString,
					detailString));
			}
		}
	}
}
