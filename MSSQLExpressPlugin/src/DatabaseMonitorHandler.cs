/*
 * Backs up selected SQL Server databases to a remote store and reports on the run. Synchronize
 * walks every configured connection and dumps each database listed in the FullDatabaseBackup
 * setting to a temp file. It gets doPartial from RestoreMananger and hands the dump to
 * deltapressImage, which builds block and file manifests and uploads three encrypted files through
 * sendAndDeleteFile. After all connections, CleanUp prunes remote directories and expired backup
 * sets. continuebackup is the shared abort flag read at every stage, and counter collects the
 * results that AddReportSection later turns into a report section.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using Welmelio.Common.LogSystem;
using Welmelio.Common.Communication;
using Welmelio.Common.Security;
using Welmelio.Common.IO;
using Welmelio.Common.Settings;
using Welmelio.Common.PluginSystem;
using Welmelio.Common.Report;
using MSSQLExpressPlugin.BlockSynch;

namespace MSSQLExpressPlugin
{
class DatabaseMonitorHandler : DatabasePluginBase, IMonitorPlugin {
    /// <summary>
    /// Abort flag: Synchronize sets it true and AbortSynchronization sets it false. The database
    /// loop, the callback from aborter() and each upload chunk in sendAndDeleteFile all read it.
    /// </summary>
    private bool continuebackup = false;
    /// <summary>
    /// Set once Synchronize has started. Until then AddReportSection adds nothing, which also keeps
    /// it from reading counter while counter is still null.
    /// </summary>
    private bool anythingatalltodo = false;

    private string statusmessage = "";
    public event PluginEventHandler StatusMessageChanged = delegate {};

    /// <summary>
    /// Configured day for a full backup, read from the setting dayForFullBackup. It uses DayOfWeek
    /// numbering (0 = Sunday to 6 = Saturday), because GetDeltaHours compares it with
    /// now.DayOfWeek.
    /// </summary>
    public static int dayNumForFullBackup
    {
        get
        {
            string dayNumFullBackupStr = Instance.getSettings().getAtom("dayForFullBackup", "0");
            int dayNumForFullBackup;
            Int32.TryParse(dayNumFullBackupStr, out dayNumForFullBackup);
            // TryParse leaves 0 for text that is not a number, and any value outside 0..6 is
            // forced to 0, so both "9" and "x" give Sunday.
            if (dayNumForFullBackup < 0 || dayNumForFullBackup > 6)
                dayNumForFullBackup = 0;
            return dayNumForFullBackup;
        }
    }

    private string errorMessage = "";
    /// <summary>
    /// Details from the last failed dump. It is cleared after each successful dump, so after a run
    /// it reflects only the last database dumped.
    /// </summary>
    public string ErrorMessage {
        get {
            return errorMessage;
        }
        private set {
            errorMessage = value;
        }
    }

    public string StatusMessage {
        get {
            return statusmessage;
        }
        // The setter raises StatusMessageChanged before logging, even when the text is unchanged.
        private set {
            statusmessage = value;
            // The event starts with an empty delegate, so it can be raised without a listener.
            StatusMessageChanged(this, new PluginEventArgs(this));
            Log.Instance.WriteLine(LogLevel.Debug, "Status message changed to: " + statusmessage);
        }
    }

    /// <summary>
    /// Per-run tallies read by AddReportSection. databases counts each unique selected database,
    /// including ones passed over after an abort. fullbackup counts databases where doPartial came
    /// back false while the run was still going. erroneous and errors grow together for each failed
    /// dump, upload or exception.
    /// </summary>
    private class Counter_t {
        public int databases = 0;
        public int fullbackup = 0;
        public int erroneous = 0;
        public List<Exception> errors = new List<Exception>();
    }
    private Counter_t counter;

    /// <summary>
    /// Can be called while Synchronize runs. The flag stops the remaining databases and stops the
    /// current upload at its next chunk, and Abort is called on the incremator of an upload in
    /// progress.
    /// </summary>
    public void AbortSynchronization() {
        // Flagga för att bryta backup
        continuebackup = false;

        // Bryta ev pågående varvning
        if (myincremator != null)
            myincremator.Abort();
    }

    /// <summary>
    /// Make a backup of databases
    /// </summary>
    /// <param name="resumeDoc">Synchdocument from last run</param>
    /// <returns>True if successful</returns>
    public bool Synchronize(XmlDocument resumeDoc) {
        // Runs a real backup, so both the uploads and CleanUp happen.
        return Synchronize(resumeDoc, false);
    }

    /// <summary>
    /// Make a backup of databases
    /// </summary>
    /// <param name="resumeDoc">Synchdocument from last run</param>
    /// <param name="simulate">True if command is only to be simulated with no changes done</param>
    /// <returns>True if successful</returns>
    public bool Synchronize(XmlDocument resumeDoc, bool simulate) {
        // Set before anything else, so AddReportSection reports even a run that finds no
        // connections.
        anythingatalltodo = true;
        // Make sure we have an updated settings instance
        getSettings().reload();

        // Re-armed for each run so an abort from the previous run does not carry over. counter is
        // replaced so the report figures cover only this run.
        continuebackup = true;
        counter = new Counter_t();

        // UIDs of every selected database seen this run, across all connections. It prevents a
        // second dump of the same database and tells CleanUp which remote directories to keep.
        List<string> backedupDatabases = new List<string>();
        bool allListed = true;

        // Computed once per run. Example with dayForFullBackup 0 on Wednesday at 10:00 UTC:
        // GetDeltaHours gives 58, and UtcNow minus 58 hours is Monday 00:00, the cutoff later
        // passed to RestoreMananger.
        int deltaHours = GetDeltaHours(DateTime.UtcNow, dayNumForFullBackup);

        // For each server/instance name in list
        foreach (string connectionInfo in DatabasePluginBase.Instance.getSettings().getList("Connections")) {
            anythingatalltodo = true;
            
            DatabaseConnector connector = null;
            try {
                // If the constructor rejects a connection string with ArgumentException, connector
                // stays null, and the connection is logged and skipped below.
                connector = new MSSQLConnector(connectionInfo);
            } catch (ArgumentException) {
            }
            if (connector == null) {
                Log.Instance.WriteLine(LogLevel.Error, "Kunde inte hitta anslutningsmetod för: " + connectionInfo);
                continue;
            }

            DatabasePluginInstance dbpi = new DatabasePluginInstance(this, connector);
            List<string> databases = null;
            try {
                databases = dbpi.connector.listDatabases();
            } catch (Exception e) {
                Log.Instance.WriteLine(LogLevel.Critical, "Kunde inte hämta lista över databaser från: " + connector.getDisplayName() + ". Fel: " + e.Message);
                // Disposed here because continue skips the Dispose after the database loop.
                // Setting allListed to false then keeps CleanUp from deleting this server's
                // backups.
                connector.Dispose();
                allListed = false;
                continue;
            }
            foreach (string dbname in databases) {
                // Half-second pause before every database, whether it is selected or not.
                System.Threading.Thread.Sleep(500);
                Log.Instance.WriteLine(LogLevel.Debug, "Start database backup " + dbname);
                Log.Instance.WriteLine(LogLevel.Debug, "Ser databas med namn: " + dbname);
                // Only databases whose server-and-database UID is in the FullDatabaseBackup
                // setting are backed up; the others are only logged.
                if (dbpi.getBackupDataBase(dbname)) {
                    try {
                        string serverAndDatabaseUID = Utils.serverAndDatabaseUID(dbpi.connector, dbname);
                        Log.Instance.WriteLine(LogLevel.Debug, "uid - " + serverAndDatabaseUID);

                        // Two connection strings that resolve to the same UID would otherwise dump
                        // and upload one database twice; the first one seen is used.
                        if (backedupDatabases.Contains(serverAndDatabaseUID))
                            continue; // don't doublebackup!
                        backedupDatabases.Add(serverAndDatabaseUID);
                        counter.databases++;
                        // After an abort the rest are only kept in the list, not dumped.
                        if (!continuebackup)
                            continue;

                        // Create a database backup
                        Log.Instance.WriteLine(LogLevel.Info, "Kopierar databasen '" + dbname + "' från " + dbpi.connector + ".");
                        string tofile = getTempFile("databasedump.sql");
                        Log.Instance.WriteLine(LogLevel.Debug, "tofile - " + tofile);
                        string incrementmanifest = getTempFile("incrementmanifest.xml");
                        Log.Instance.WriteLine(LogLevel.Debug, "incrementmanifest - " + incrementmanifest);
                        string backupdetails = "";

                        StatusMessage = "Hanterar databasen '" + dbname + "'";

                        // The dump is written to tofile. On failure its details become
                        // ErrorMessage and the error is counted. Any partial dump is left for the
                        // tmp directory removal at the end of the run.
                        if (!dbpi.connector.backupDatabase(tofile, dbname, out backupdetails)) {
                            ErrorMessage = backupdetails;
                            counter.erroneous++;
                            counter.errors.Add(new Exception(dbname + ": " + backupdetails));
                        } else {
                            ErrorMessage = "";
                            // The cutoff is UtcNow minus deltaHours. When doPartial is true, the
                            // manifest in incrementmanifest is diffed against below; when false, a
                            // full set is written. aborter() lets this step see an abort.
                            bool doPartial = RestoreMananger.isPartialBackup_AndIfSo_FetchFullFromServer(DateTime.UtcNow.AddHours(-deltaHours), serverAndDatabaseUID, incrementmanifest, aborter());
                            Log.Instance.WriteLine(LogLevel.Debug, "doPartial - " + doPartial.ToString());
                            // See if there is a previous manifest from a full backup
                            if (continuebackup) {
                                if (!doPartial) {
                                    counter.fullbackup++;
                                    Log.Instance.WriteLine(LogLevel.Info, "Starting a full backup of database(s).");
                                }
                                // A null manifest makes deltapressImage write a full ("F") set;
                                // otherwise a delta ("D") set against the fetched manifest. A
                                // simulated run uploads nothing.
                                if (!simulate && !deltapressImage(tofile, Utils.serverAndDatabaseUID(dbpi.connector, dbname), doPartial ? incrementmanifest : null)) {
                                    // A failed upload is counted as an error without changing
                                    // ErrorMessage.
                                    counter.erroneous++;
                                    counter.errors.Add(new Exception(dbname + ": Kunde inte ladda upp säkerhetskopian."));
                                }
                            }
                            // Remove temp file
                            deleteTemp(tofile);
                            Log.Instance.WriteLine(LogLevel.Debug, "deleteTemp(tofile); ");
                        }
                        // Runs after both dump outcomes. An exception skips it, leaving the file
                        // for the tmp directory deletion at the end of the run.
                        deleteTemp(incrementmanifest);
                        Log.Instance.WriteLine(LogLevel.Debug, "deleteTemp(incmanifest); ");
                    } catch (Exception e) {
                        // An exception for one database, for example from the UID lookup, the dump
                        // or the upload, is counted and logged, and the loop moves on to the next
                        // database.
                        counter.erroneous++;
                        counter.errors.Add(e);
                        Log.Instance.WriteLine(LogLevel.Error, "Fel vid backup av databas '" + dbname + "'", e);
                    }
                } else {
                    Log.Instance.WriteLine(LogLevel.Debug, "Kopiera inte '" + dbname + "' | " + Utils.serverAndDatabaseUID(dbpi.connector, dbname));
                }
            }
            connector.Dispose();
            connector = null;
        }
        // Runs after all connections; databases not in backedupDatabases lose their whole server
        // directory, so it is skipped when a server could not list its databases, or in a
        // simulated run.
        if (allListed && !simulate)
            CleanUp(backedupDatabases);
        // Removes the whole tmp directory, along with any dump or manifest left behind by a failed
        // database. getTempDir first recreates the directory if it is missing.
        deleteTemp(getTempDir("tmp"));
        // Per-database failures are only counted, not returned; callers see them through
        // AddReportSection.
        return true;
    }

    /// <summary>
    /// Hours from now back to 00:00 of the most recent day after the full-backup day, counting
    /// today. Only whole hours are subtracted, so 10:45 lands on 00:45. Example: full-backup day 4
    /// gives day 5. On Wednesday (3) at 10:00 the first branch gives (7+1-2)*24-14 = 130 hours,
    /// back to Friday 00:00. On day 5 itself at 10:00 the second branch gives 24-14 = 10 hours,
    /// back to that midnight.
    /// </summary>
    private int GetDeltaHours(DateTime now, int dayNumForFullBackup) {
        int randNumForFullBackup = (dayNumForFullBackup + 1) % 7;
        int dayNumForNow = (int)now.DayOfWeek;
        int hourNumForNow = 24 - now.Hour;
        if (randNumForFullBackup > dayNumForNow)
            return (7 + 1 - (randNumForFullBackup - dayNumForNow)) * 24 - hourNumForNow;
        else
            return (1 + dayNumForNow - randNumForFullBackup) * 24 - hourNumForNow;
    }

    /// <summary>
    /// Walks the remote directories under the default root, one per database UID. A directory whose
    /// name is not in backedupDatabases is deleted as a single entry. A kept directory has its
    /// files with synchstate none ordered newest first and pruned back to the newest full set.
    /// </summary>
    private void CleanUp(List<string> backedupDatabases) {
        XmlDocument filelist = CommHelper.GetFileList(DateTime.MaxValue, GetDefaultRoot());
        XmlNodeList dblist = filelist["filelist"].SelectNodes("child::directory");

        foreach (XmlNode databasenode in dblist) {
            // Matches the exact directory name, which deltapressImage sets to the database UID.
            if (!backedupDatabases.Contains(databasenode.Attributes["name"].Value)) {
                Log.Instance.WriteLine(LogLevel.Verbose, "Ta bort hela: " + databasenode.Attributes["name"].Value);
                try {
                    Communicator.DeleteEntry(UInt64.Parse(databasenode.Attributes["fileListId"].Value));
                } catch (Exception e) {
                    Log.Instance.WriteLine(LogLevel.Error, "Kunde inte ta bort säkerhetskopia för oanvänd databas: " + databasenode.Attributes["name"].Value + ". Fel:" + e.Message);
                }
                continue;
            }

            Log.Instance.WriteLine(LogLevel.Debug, "Behåll hela: " + databasenode.Attributes["name"].Value);

            XmlDocument databaselist = CommHelper.GetFileList(DateTime.MaxValue, UInt64.Parse(databasenode.Attributes["fileListId"].Value));
            XmlNodeList filesnodelist = databaselist["filelist"].SelectNodes("child::file[@synchstate='none']");
            List<XmlNode> sortedfilesnodelist = new List<XmlNode>();
            // Selection sort on the date attribute: each pass adds the newest file not yet taken,
            // so n files take n passes over the list.
            while (filesnodelist.Count > sortedfilesnodelist.Count) {
                DateTime maxdate = DateTime.MinValue;
                XmlNode maxnode = null;

                foreach (XmlNode fi in filesnodelist) {
                    DateTime date = DateTime.Parse(fi.Attributes["date"].Value);
                    if (date > maxdate && !sortedfilesnodelist.Contains(fi)) {
                        maxdate = date;
                        maxnode = fi;
                    }
                }
                sortedfilesnodelist.Add(maxnode);
            }

            // Names have the form ToBinary time#set id#F or D#kind, as built by deltapressImage.
            // Walking newest first, the first F file fixes oldestManifestUID, and from the first
            // later file with another set id, that file and every older one are deleted. Example,
            // newest first: D#B, F#B, D#A, F#A. F#B fixes B, D#A differs, so D#A and F#A are
            // deleted. Files newer than the newest F set are not deleted here.
            bool incrementChainError = false;
            string oldestManifestUID = null;
            foreach (XmlNode filenode in sortedfilesnodelist) {
                string name = filenode.Attributes["name"].Value;
                string[] nameParts = name.Split('#');
                long dummy;
                // A name whose first part is not a long stops the pruning of this database; files
                // deleted before it stay deleted.
                if (long.TryParse(nameParts[0], out dummy) && nameParts[2] != null && nameParts[3] != null) {
                    if ((oldestManifestUID == null) && (nameParts[2] == "F"))
                        oldestManifestUID = nameParts[1];
                } else {
                    Log.Instance.WriteLine(LogLevel.Critical, "Felaktigt format på filnamn i databasbackup. Kontakta support. Tar inte bort filer. Namn: " + name);
                    break;
                }

                // Once true it stays true, so every older file is deleted as well.
                if ((oldestManifestUID != null) && !incrementChainError)
                    incrementChainError = nameParts[1] != oldestManifestUID;

                if (incrementChainError) {
                    Communicator.DeleteEntry(UInt64.Parse(filenode.Attributes["fileListId"].Value));
                    Log.Instance.WriteLine(LogLevel.Verbose, "Ta bort utgången fil från servern: " + filenode.Attributes["date"].Value + " - " + databasenode.Attributes["name"].Value + " - " + filenode.Attributes["name"].Value);
                }
            }
        }
    }

    /// <summary>
    /// Wraps aborterFunction as the callback given to RestoreMananger. The callback ignores the
    /// progress value and returns continuebackup.
    /// </summary>
    private ProgressCallback aborter() {
        return new ProgressCallback(aborterFunction);
    }
    private bool aborterFunction(float f) {
        return continuebackup;
    }

    /// <summary>
    /// Set only while deltapressImage runs, so AbortSynchronization can abort the incremator in
    /// use; it is null at other times.
    /// </summary>
    private BlockSynch.Incremator myincremator = null;

    /// <summary>
    /// Turns one dump into an incremental set and uploads it into a remote directory named remoteID
    /// under the default root. With manifestToDiffWith null the set is marked F; otherwise it is
    /// diffed against that manifest and marked D. Uploads go in the order bin, block manifest, file
    /// manifest and stop at the first failure. The result is true only if all three succeed. If no
    /// exception escapes, tmpDir is removed and myincremator is cleared.
    /// </summary>
    private bool deltapressImage(string infile, string remoteID, string manifestToDiffWith) {
        Log.Instance.WriteLine(LogLevel.Debug, "deltapressImage method start");
        //Get remote database id
        ulong deltadir = CommHelper.GetOrCreateDirectory(remoteID, GetDefaultRoot());   //Get directory to store delta press data
        Log.Instance.WriteLine(LogLevel.Debug, "deltadir" + deltadir);
        //Initialize with last manifest file
        myincremator = new Incremator();

        string tmpDir = DatabasePluginBase.getTempDir("deltapress");
        // newBackup is given tmpDir before the other incremator calls; its return value is only
        // logged.
        string path = myincremator.newBackup(tmpDir);
        Log.Instance.WriteLine(LogLevel.Debug, "tmpDir  " + tmpDir);
        Log.Instance.WriteLine(LogLevel.Debug, "path  " + path);
        Log.Instance.WriteLine(LogLevel.Debug, "Call GUID function " + path);
        if (manifestToDiffWith != null)
            myincremator.loadBlockManifest(null, manifestToDiffWith, null);

        XmlDocument filemanifest = new XmlDocument();

        filemanifest.InsertBefore(filemanifest.CreateXmlDeclaration("1.0", "utf-8", null), filemanifest.DocumentElement);
        XmlElement filemanifest_root = addChild(filemanifest, "files", null);
        Log.Instance.WriteLine(LogLevel.Debug, "Calling add filemanifest.xml " + infile);
        myincremator.addFile(infile);
        // The incremator's per-file manifest is moved into a file element named after infile,
        // under the files root.
        myincremator.extractAndClearFileManifest(addChild(filemanifest_root, "file", null)).SetAttribute("name", infile);
        myincremator.saveManifest();

        // getTempDir ends its paths with a backslash, so this path lands inside tmpDir.
        filemanifest.Save(tmpDir + @"filemanifest.xml");
        Log.Instance.WriteLine(LogLevel.Debug, "Save file filemanifest.xml  " + tmpDir + @"filemanifest.xml");


        bool success = false;
        // Shared prefix of the three remote names, followed by the kind. CleanUp splits on # and
        // relies on this field order.
        string prefix = DateTime.Now.ToBinary() + "#" + myincremator.getId() + "#" + ((manifestToDiffWith == null) ? "F" : "D") + "#";
        if (sendAndDeleteFile(myincremator.binfile, deltadir, prefix + "bin")) {
            if (sendAndDeleteFile(myincremator.manifestfile, deltadir, prefix + "blockmanifest")) {
                if (sendAndDeleteFile(tmpDir + @"filemanifest.xml", deltadir, prefix + "filemanifest")) {
                    Log.Instance.WriteLine(LogLevel.Debug, "sendAndDeleteFile 3 files  1." + myincremator.binfile + " 2." + myincremator.manifestfile + " 3.filemanifest.xml ");
                    success = true;
                }
            }
        }
        DatabasePluginBase.deleteTemp(tmpDir);
        Log.Instance.WriteLine(LogLevel.Debug, "deleteTemp()");
        myincremator = null;

        return success;
    }

    /// <summary>
    /// Encrypts filename to filename.encrypted, creates the remote file with the key as hex, and
    /// uploads the encrypted copy in chunks. Returns false on an abort or when a chunk still fails
    /// after one retry; the failure is logged, not thrown.
    /// </summary>
    private bool sendAndDeleteFile(string filename, UInt64 remoteDir, string remotename) {
        byte[] enc = FileCryptoHelper.EncryptFile(SettingsManager.Crypto, filename, filename + ".encrypted");
        FileSystemEntry fse = FileSystemHelper.GetFile(filename + ".encrypted");
        StringBuilder sb = new StringBuilder();
        // Each key byte becomes two lowercase hex digits, so bytes 0x0A and 0xFF become 0aff.
        foreach (byte b in enc) {
            sb.Append(b.ToString("x2"));
        }
        string key = sb.ToString();
        long size = fse.Size;

        // The remote name is encoded before sending, and the encrypted size is passed twice.
        ulong fileId = Communicator.CreateFile(StringCryptoHelper.EncodeString(remotename), remoteDir, size, size, key);

        bool succeeded = true;
        FileStream fs = null;
        try {
            fs = FileSystemHelper.Open(filename + ".encrypted", System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
            // Chunk size of 256 KiB (1024 * 0x100 = 262144 bytes).
            byte[] data = new byte[1024 * 0x100];
            long offset = 0;
            int length;
            // Abort is checked before each chunk, so at most the chunk in progress finishes after
            // AbortSynchronization.
            while ((length = fs.Read(data, 0, data.Length)) != 0) {
                if (!continuebackup) {
                    throw new Exception("Backup avbruten");
                }
                // Two attempts per chunk. A CommunicationException on the first attempt is logged
                // and retried; on the second it ends the upload. Other exception types end the
                // upload at once.
                for (int retries = 2; retries > 0; retries--) {
                    try {
                        // The end offset is inclusive: a first full chunk covers bytes 0 to
                        // 262143, and the next starts at 262144.
                        Communicator.UploadFileChunk(fileId, offset, offset + length - 1, data, length);
                        break;
                    } catch (CommunicationException) {
                        if (retries <= 1)
                            throw new Exception("Kunde inte ladda upp fil.");
                        Log.Instance.WriteLine(LogLevel.Error, "Försöker ladda fildata igen.");
                    }
                }
                offset += length;
                // Stops once the reported size is reached, even if the stream has more data.
                if (offset >= size)
                    break;
            }
        } catch (Exception e) {
            Log.Instance.WriteLine(LogLevel.Error, "Kunde inte ladda upp fil; " + e.Message);
            succeeded = false;
        }
        // The stream is closed after both success and failure, since the catch does not rethrow.
        if (fs != null) {
            fs.Close();
            fs.Dispose();
        }
        return succeeded;
    }

    /// <summary>
    /// Adds one section with the three counts from the last Synchronize and one critical detail,
    /// code 11000, for each collected error. Does nothing if Synchronize has not run.
    /// </summary>
    public void AddReportSection(SynchReport report) {
        if (!anythingatalltodo)
            return;

        ReportSection reportsection = report.CreateSection("DatabasModulen", "Denna sektion skapades av databaspluginet");
        report.AppendReportSection(reportsection);
        reportsection.AppendResult(reportsection.CreateResult("Intressanta databaser", "", new object[] { counter.databases }));
        reportsection.AppendResult(reportsection.CreateResult("Databaser med fel", "", new object[] { counter.erroneous }));
        reportsection.AppendResult(reportsection.CreateResult("Databaser med full backup", "", new object[] { counter.fullbackup }));
        foreach (Exception e in counter.errors) {
            ReportDetail detail = reportsection.CreateDetail(ReportDetail.DetailType.ErrorMessage, ReportDetail.SeverityLevel.CriticalError, 11000, e.Message, e.StackTrace);
            reportsection.AppendDetail(detail);
        }
        return;
    }

    /// <summary>
    /// Appends a new element named tag to a document or an element. An XmlDocument creates the
    /// element itself; other nodes use OwnerDocument. A null innertext leaves the element empty.
    /// </summary>
    private static XmlElement addChild(XmlNode xinfo, string tag, string innertext) {
        XmlDocument xdoc = null;
        if (xinfo is XmlDocument)
            xdoc = (XmlDocument)xinfo;
        else
            xdoc = xinfo.OwnerDocument;

        XmlElement newel = xdoc.CreateElement(tag);
        xinfo.AppendChild(newel);
        if (innertext != null)
            newel.InnerText = innertext;
        return newel;
    }
}
}
