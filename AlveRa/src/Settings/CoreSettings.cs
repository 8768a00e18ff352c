/*
 * Keeps the backup folder list and the global include and exclude patterns in one shared instance,
 * and stores them in AlveRa.xml in the plugin data directory. Construction creates a named
 * cross-process mutex for the file and a local mutex for the in-memory collections, loads the
 * file, and then watches it, so a write from elsewhere causes a reload and raises SettingsChanged.
 * Adding saves at once, while removing and updating only stage changes until the next save.
 * SaveSettings merges the staged entries into the loaded set, writes a version 1.5 document and
 * empties the staging collections. InhibitSave can hold saves back and then run one deferred save.
 */
namespace AlveRa.Settings
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Security.AccessControl;
    using System.Security.Principal;
    using System.Threading;
    using System.Xml;
    using Welmelio.Common.IO;
    using Welmelio.Common.LogSystem;
    using Welmelio.Common.Security;
    using Welmelio.Common.Settings;
    using AlveRa.Common;
    using Welmelio.Native.Security;

    /// <summary>
    /// Process-wide singleton that holds the backup folder list and mirrors it to AlveRa.xml.
    /// Folders live in three collections: folderSettings is what was last loaded or saved,
    /// newFolders holds added or replaced entries, and removedFolders names loaded entries to drop.
    /// The visible set is folderSettings minus both removedFolders and newFolders keys, plus
    /// newFolders.
    /// </summary>
    public class CoreSettings
    {
        /// <summary>
        /// Starts with an empty handler, so it can be raised without a null check. It is raised
        /// after each watcher-driven reload and after each successful add, update or remove, and an
        /// add raises it before its save.
        /// </summary>
        public event EventHandler SettingsChanged = ( e, m ) => { };

        /// <summary>
        /// Its "D" string form names the global file mutex, and GetGuid hands it out. All processes
        /// that use this value share one lock on the settings file.
        /// </summary>
        readonly static Guid guid = new Guid("{976B19AE-6D50-44c1-B2AA-C55C6957DD9C}");

        /// <summary>
        /// Volatile, so the unlocked first check in Instance sees either null or a fully
        /// constructed object.
        /// </summary>
        private static volatile CoreSettings instance = null;
        private static object syncObj = new Object();

        private FileSystemWatcher watcher = null;
        /// <summary>
        /// Named system mutex, so every process that opens the same name waits on the same lock. It
        /// guards each read and write of AlveRa.xml.
        /// </summary>
        private Mutex fileMutex;
        /// <summary>
        /// Unnamed mutex private to this instance that guards folderSettings, newFolders and
        /// removedFolders. The thread that acquires it owns it, can acquire it again, and must be
        /// the one that releases it.
        /// </summary>
        private Mutex propertyMutex;
        
        private string settingsPath = null;
        private Dictionary<string, FolderSettings> folderSettings = null; // Tidigare
        /// <summary>
        /// Invariant: a key that is in both folderSettings and newFolders is also in
        /// removedFolders. UpdateFolder adds both together, and AddFolder refuses keys that are
        /// already loaded.
        /// </summary>
        private Dictionary<string, FolderSettings> newFolders = null; // Nya (kort tid)
        private List<string> removedFolders = null; // Bortagna (kort tid)
        private GlobalSettings globalSettings = new GlobalSettings();
        /// <summary>
        /// While inhibitSave is true, SaveSettings only sets pendingSave. Turning InhibitSave off
        /// again runs one save for all the requests made in between.
        /// </summary>
        private bool inhibitSave = false;
        private bool pendingSave = false;

        /// <summary>
        /// Modulen AlveRa singleton-instans
        /// </summary>
        public static CoreSettings Instance
        {
            get
            {
                // Double-checked locking: the outer check skips the lock once the instance exists,
                // and the inner check stops two threads that pass the outer check at the same time
                // from both constructing. If the constructor throws, instance stays null and the
                // next access tries again.
                if (instance == null)
                {
                    lock (syncObj)
                    {
                        if (instance == null)
                        {
                            instance = new CoreSettings();
                        }
                    }
                }

                return instance;
            }
        }

        /// <summary>
        /// Konstruktor
        /// </summary>
        private CoreSettings()
        {
            // Concatenated directly with "AlveRa.xml" below, so this path has to end with a
            // directory separator.
            this.settingsPath = SettingsManager.PluginDataPath;
            // CreateDirectory does nothing when the directory already exists, so the load and the
            // watcher below always have a directory to work in.
            Directory.CreateDirectory(this.settingsPath);
            
            this.folderSettings = new Dictionary<string,FolderSettings>();
            this.newFolders = new Dictionary<string,FolderSettings>();
            this.removedFolders = new List<string>();

            // The load runs before the watcher is created. A version 1.3 upgrade save during the
            // load therefore finds watcher null and skips switching its events off and on.
            bool createdNew = false;

            // Skapa mutex som tillåter alla
            MutexAccessRule everyoneRule = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                MutexRights.FullControl,
                AccessControlType.Allow);
            
            MutexSecurity mutexSecurity = new MutexSecurity();
            // Granting the world SID full control lets processes under other accounts open the
            // same named mutex. The "Global\" prefix puts it in the namespace shared by all
            // sessions.
            mutexSecurity.AddAccessRule(everyoneRule);

            // Skapa filmutex
            this.fileMutex = new Mutex(false, "Global\\" + guid.ToString("D"), out createdNew, mutexSecurity);

            // Skapa egenskapsmutex
            this.propertyMutex = new Mutex(false);

            // Initiera inställningarna
            LoadSettings();
            
            // Initiera filbevakning
            this.watcher = new FileSystemWatcher(this.settingsPath, "AlveRa.xml");

            // Ingen rekursion
            this.watcher.IncludeSubdirectories = false;

            // Vi bryr oss bara om när filen skrivs till
            this.watcher.NotifyFilter = NotifyFilters.LastWrite;
            
            // Koppla eventhandler
            this.watcher.Changed += new FileSystemEventHandler(SettingsChangedHandler);

            // Börja bevaka
            watcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Lås tillgången till egenskaperna
        /// </summary>
        private void LockProperties()
        {
            // WaitOne throws AbandonedMutexException when the previous owning thread ended without
            // releasing the mutex. The calling thread still owns the mutex after that exception,
            // so logging and carrying on leaves the lock held, as callers expect.
            try
            {
                // Fånga mutexen (blockerar tills den är tillgänglig)
                this.propertyMutex.WaitOne();
            }
            catch (AbandonedMutexException e)
            {
                Log.Instance.WriteLine(LogLevel.Information, "Återtog övergiven egenskaps-mutex", e);
            }
        }

        /// <summary>
        /// Lås upp tillgången till egenskaperna
        /// </summary>
        private void UnlockProperties()
        {
            // Släpp mutexen
            this.propertyMutex.ReleaseMutex();
        }

        /// <summary>
        /// Serialises reads and writes of AlveRa.xml across all processes; always taken before
        /// the property lock so both lock orders match and cannot deadlock.
        /// </summary>
        private void LockFile()
        {
            // Handled the same way as LockProperties. Here the abandoning owner may be a thread in
            // another process that exited while it held the file lock.
            try
            {
                // Fånga mutexen (blockerar tills den är tillgänglig)
                this.fileMutex.WaitOne();
            }
            catch (AbandonedMutexException e)
            {
                Log.Instance.WriteLine(LogLevel.Information, "Återtog övergiven fil-mutex", e);
            }
        }

        /// <summary>
        /// Must be called on the thread that called LockFile, because ReleaseMutex throws on a
        /// thread that does not own the mutex.
        /// </summary>
        private void UnlockFile()
        {
            // Släpp mutexen
            this.fileMutex.ReleaseMutex();
        }

        /// <summary>
        /// Laddar inställningarna
        /// </summary>
        private void LoadSettings()
        {
            // Set only after the version check passes. It selects the 1.3 attribute layout for
            // every folder element and causes a rewrite in the 1.5 format once the locks are
            // released.
            bool wasV13 = false;

            // The file lock is taken before the property lock, the same order SaveSettings uses,
            // so the two methods cannot each hold one lock while waiting for the other.
            LockFile();
            LockProperties();

            try
            {
                XmlDocument settings = new XmlDocument();
                // A missing file or malformed XML is caught below before anything is cleared, so
                // the collections keep their earlier contents. On the first run that means an
                // empty list.
                settings.Load(this.settingsPath + "AlveRa.xml");

                // Kolla version
                try
                {
                    // Reads the first two dot-separated parts. "1.5" gives 1 and 5 and passes,
                    // "1.3" marks the old layout, and "1.6" or "2.0" is rejected. A missing
                    // version element, a lone "1", or a part that is not a number also fails
                    // inside this try block.
                    string version = settings["settings"]["version"].InnerText;
                    string[] versionParts = version.Split('.');

                    int majorVersion = int.Parse(versionParts[0]);
                    int minorVersion = int.Parse(versionParts[1]);

                    if (majorVersion != 1 || (majorVersion == 1 && minorVersion > 5))
                    {
                        throw new IOException("Inställningarna kommer från en nyare version");
                    }
                    else if (majorVersion == 1 && minorVersion == 3)
                    {
                        wasV13 = true;
                    }
                }
                catch (Exception e)
                {
                    // Every failure in the check is wrapped again here, including the
                    // newer-version IOException. The catch blocks below do not handle IOException,
                    // so it leaves LoadSettings after the finally block. When the load runs from
                    // the constructor, it escapes Instance.
                    throw new IOException("Inställningarna kommer från okänd version", e);
                }

                // Läs globala inkluderingar
                this.globalSettings.IncludeList.Clear();
                // Global patterns are stored as plain text, unlike the per-folder patterns, which
                // are encoded.
                foreach (XmlNode includeNode in settings.SelectNodes("/settings/globalIncludes/includePattern"))
                {
                    this.globalSettings.IncludeList.Add(includeNode.InnerText);
                }

                // Läs globala exkluderingar
                this.globalSettings.ExcludeList.Clear();
                XmlNodeList excludeNodes = settings.SelectNodes("/settings/globalExcludes/excludePattern");

                if (excludeNodes.Count > 0)
                {
                    foreach (XmlNode excludeNode in excludeNodes)
                    {
                        this.globalSettings.ExcludeList.Add(excludeNode.InnerText);
                    }
                }

                // Cleared only after the version check, so a rejected file leaves the earlier
                // folder list in place.
                this.folderSettings.Clear();

                // GetElementsByTagName searches the whole document, not only the children of the
                // root. FolderName is the dictionary key, so two folder elements with the same
                // path make Add throw an ArgumentException that nothing here catches.
                foreach (XmlElement folder in settings.GetElementsByTagName("folder"))
                {
                    FolderSettings folderSetting = new FolderSettings();

                    // In the 1.3 layout the path is the element's own plain text, and the kind of
                    // location is a single choice assigned with =. Attribute values are lowercased
                    // before the comparison, so "TRUE" and "true" both count.
                    if (wasV13)
                    {
                        // Version <= 1.3 är nåt annorlunda

                        folderSetting.FolderName = folder.InnerText;

                        // The tests run in order, so removable wins over redirected and redirected
                        // wins over network, and anything else becomes a local folder.
                        // IncludeSubDirs is then added on top of that choice.
                        if (folder.Attributes["removable"] != null && folder.Attributes["removable"].Value.ToLower() == "true")
                        {
                            // Flyttbar volym
                            folderSetting.Options = FolderOptions.RemovableMedia;
                        }
                        else if (folder.Attributes["redirected"] != null && folder.Attributes["redirected"].Value.ToLower() == "true")
                        {
                            // Ommappad
                            folderSetting.Options = FolderOptions.RedirectedFolder;

                            if (folder.Attributes["username"] != null)
                            {
                                // Credentials are read only for redirected and network entries,
                                // and only when the attribute is present. Otherwise UserName and
                                // Password keep their empty defaults.
                                folderSetting.UserName = StringCryptoHelper.DecodeString(folder.Attributes["username"].Value);
                            }

                            if (folder.Attributes["password"] != null)
                            {
                                folderSetting.Password = StringCryptoHelper.DecodeString(folder.Attributes["password"].Value);
                            }
                        }
                        else if (folder.Attributes["network"] != null && folder.Attributes["network"].Value.ToLower() == "true")
                        {
                            // Nätverksenhet
                            folderSetting.Options = FolderOptions.NetworkFolder;

                            if (folder.Attributes["username"] != null)
                            {
                                folderSetting.UserName = StringCryptoHelper.DecodeString(folder.Attributes["username"].Value);
                            }

                            if (folder.Attributes["password"] != null)
                            {
                                folderSetting.Password = StringCryptoHelper.DecodeString(folder.Attributes["password"].Value);
                            }
                        }
                        else
                        {
                            // Lokal fil/mapp
                            folderSetting.Options = FolderOptions.LocalFolder;
                        }
                        
                        if (folder.Attributes["subdirs"] != null && folder.Attributes["subdirs"].Value.ToLower() == "true")
                        {
                            // Kopiera undermappar
                            folderSetting.Options |= FolderOptions.IncludeSubDirs;
                        }
                    }
                    else
                    {
                        // Version >= 1.5
                        folderSetting.FolderName = StringCryptoHelper.DecodeString(folder["path"].InnerText);

                        if (folder.Attributes["includeSubDirs"] != null && folder.Attributes["includeSubDirs"].Value == true.ToString())
                        {
                            // Kopiera undermappar
                            folderSetting.Options |= FolderOptions.IncludeSubDirs;
                        }

                        if (folder.Attributes["remotelyAdministered"] != null && folder.Attributes["remotelyAdministered"].Value == true.ToString())
                        {
                            // Ska vara fjärradministrerbar
                            folderSetting.Options |= FolderOptions.RemotelyAdministered;
                        }

                        // A redirected entry needs username and password child elements. Without
                        // them the indexer returns null and reading InnerText throws.
                        if (folder.Attributes["redirectedFolder"] != null && folder.Attributes["redirectedFolder"].Value == true.ToString())
                        {
                            // Ommappad
                            folderSetting.Options |= FolderOptions.RedirectedFolder;

                            folderSetting.UserName = StringCryptoHelper.DecodeString(folder["username"].InnerText);
                            folderSetting.Password = StringCryptoHelper.DecodeString(folder["password"].InnerText);
                        }

                        // Removable and network exclude each other here, as they do in the writer.
                        // An entry that is neither gets LocalFolder added, so a redirected entry
                        // that is not removable or network carries both RedirectedFolder and
                        // LocalFolder.
                        if (folder.Attributes["removable"] != null && folder.Attributes["removable"].Value == true.ToString())
                        {
                            // Flyttbar volym
                            folderSetting.Options |= FolderOptions.RemovableMedia;
                        }
                        else if (folder.Attributes["network"] != null && folder.Attributes["network"].Value == true.ToString())
                        {
                            // Nätverksenhet
                            folderSetting.Options |= FolderOptions.NetworkFolder;

                            folderSetting.UserName = StringCryptoHelper.DecodeString(folder["username"].InnerText);
                            folderSetting.Password = StringCryptoHelper.DecodeString(folder["password"].InnerText);
                        }
                        else
                        {
                            // Lokal fil/mapp
                            folderSetting.Options |= FolderOptions.LocalFolder;
                        }

                        // Läs inkluderingsmönster
                        List<string> includeList = new List<string>();

                        foreach (XmlNode include in folder.SelectNodes("child::includePattern"))
                        {
                            includeList.Add(StringCryptoHelper.DecodeString(include.InnerText));
                        }

                        // An empty list is not assigned, so the entry keeps the empty default
                        // lists it got from FolderSettings.
                        if (includeList.Count > 0)
                        {
                            folderSetting.IncludeList = includeList;
                        }


                        // Läs exkluderingsmönster
                        List<string> excludeList = new List<string>();

                        foreach (XmlNode exclude in folder.SelectNodes("child::excludePattern"))
                        {
                            excludeList.Add(StringCryptoHelper.DecodeString(exclude.InnerText));
                        }

                        if (excludeList.Count > 0)
                        {
                            folderSetting.ExcludeList = excludeList;
                        }
                    }

                    this.folderSettings.Add(folderSetting.FolderName, folderSetting);
                }
            }
            catch (XmlException)
            {
            }
            catch (FileNotFoundException)
            {
            }
            finally
            {
                UnlockProperties();
                UnlockFile();

                // The upgrade save runs in finally after both locks are released, because
                // SaveSettings takes them again itself. Since it is in finally, it also runs when
                // a later step of a 1.3 load throws.
                if (wasV13)
                {
                    SaveSettings();
                }
            }
        }

        /// <summary>
        /// Sparar alla inställningar till fil
        /// </summary>
        private void SaveSettings()
        {
            // While saving is inhibited, the request is only remembered. Setting InhibitSave back
            // to false runs it.
            if (inhibitSave)
            {
                this.pendingSave = true;
                return;
            }
            
            LockFile();
            LockProperties();

            try
            {
                XmlDocument doc = new XmlDocument();

                // Allmän data
                XmlDeclaration xmldecl = doc.CreateXmlDeclaration("1.0", "utf-8", null);
                doc.AppendChild(xmldecl);

                // Kommentar
                doc.AppendChild(doc.CreateComment("AlveRa settings file"));

                // Root-node
                XmlElement root = doc.CreateElement("settings");
                doc.AppendChild(root);

                // Version
                XmlElement element = doc.CreateElement("version");
                element.InnerText = "1.5";
                root.AppendChild(element);

                // saveData is the merged visible set: loaded entries that are neither removed nor
                // replaced, then every staged entry. For example, loaded {A, B} with removed {B}
                // and new {C} gives A and C. After an update of A, removed {A} and new {A'} give
                // A' in place of A.
                List<FolderSettings> saveData = new List<FolderSettings>();

                // Kopiera alla inställningar som inte ska tas bort
                foreach (FolderSettings folderSetting in this.folderSettings.Values)
                {
                    if (!this.removedFolders.Contains(folderSetting.FolderName) && !this.newFolders.ContainsKey(folderSetting.FolderName))
                    {
                        saveData.Add(folderSetting);
                    }
                }

                // Lägg till alla nya inställningar
                foreach (FolderSettings folder in this.newFolders.Values)
                {
                    saveData.Add(folder);
                }

                // Sorterar alla mappar i alfabetisk ordning
                saveData.Sort(delegate(FolderSettings f1, FolderSettings f2)
                {
                    // string.CompareTo uses the current culture's comparison, so folders are
                    // written in culture order, not in raw character-code order.
                    return f1.FolderName.CompareTo(f2.FolderName);
                });

                // Skriv alla inställningar i den tillfälliga inställningslistan
                foreach (FolderSettings settings in saveData)
                {
                    // Mapp
                    element = doc.CreateElement("folder");

                    // Sökväg
                    XmlElement childElement = doc.CreateElement("path");
                    // Every folder-level string goes through EncodeString, matching the
                    // DecodeString calls in the 1.5 branch of LoadSettings.
                    childElement.InnerText = StringCryptoHelper.EncodeString(settings.FolderName);
                    element.AppendChild(childElement);

                    if (settings.Options.HasFlag(FolderOptions.IncludeSubDirs))
                    {
                        // Undermappar
                        XmlAttribute subDirsAttribute = doc.CreateAttribute("includeSubDirs");
                        subDirsAttribute.Value = true.ToString();
                        element.Attributes.Append(subDirsAttribute);
                    }

                    if (settings.Options.HasFlag(FolderOptions.RemotelyAdministered))
                    {
                        // Fjärradministrerbar
                        XmlAttribute remoteAdminAttribute = doc.CreateAttribute("remotelyAdministered");
                        remoteAdminAttribute.Value = true.ToString();
                        element.Attributes.Append(remoteAdminAttribute);
                    }

                    // Redirected entries always write username and password elements, because the
                    // 1.5 reader expects them whenever this attribute is set.
                    if (settings.Options.HasFlag(FolderOptions.RedirectedFolder))
                    {
                        // Ommappad
                        XmlAttribute redirectedAttribute = doc.CreateAttribute("redirectedFolder");
                        redirectedAttribute.Value = true.ToString();
                        element.Attributes.Append(redirectedAttribute);

                        // Användernamn
                        childElement = doc.CreateElement("username");
                        childElement.InnerText = StringCryptoHelper.EncodeString(settings.UserName);
                        element.AppendChild(childElement);

                        // Lösenord
                        childElement = doc.CreateElement("password");
                        childElement.InnerText = StringCryptoHelper.EncodeString(settings.Password);
                        element.AppendChild(childElement);
                    }

                    // Removable takes precedence. A folder flagged both removable and network is
                    // written only as removable, with no network attribute and no credentials, so
                    // it reloads as removable alone.
                    if (settings.Options.HasFlag(FolderOptions.RemovableMedia))
                    {
                        // Flyttbar volym
                        XmlAttribute removableAttribute = doc.CreateAttribute("removable");
                        removableAttribute.Value = true.ToString();
                        element.Attributes.Append(removableAttribute);
                    }
                    else if (settings.Options.HasFlag(FolderOptions.NetworkFolder))
                    {
                        // Nätverksenhet
                        XmlAttribute networkAttribute = doc.CreateAttribute("network");
                        networkAttribute.Value = true.ToString();
                        element.Attributes.Append(networkAttribute);

                        // Användernamn
                        childElement = doc.CreateElement("username");
                        childElement.InnerText = StringCryptoHelper.EncodeString(settings.UserName);
                        element.AppendChild(childElement);

                        // Lösenord
                        childElement = doc.CreateElement("password");
                        childElement.InnerText = StringCryptoHelper.EncodeString(settings.Password);
                        element.AppendChild(childElement);
                    }
                    
                    // Sparar inkluderingsfilter
                    if (settings.IncludeList != null)
                    {
                        foreach (string include in settings.IncludeList)
                        {
                            // Med filter
                            childElement = doc.CreateElement("includePattern");
                            childElement.InnerText = StringCryptoHelper.EncodeString(include);
                            element.AppendChild(childElement);
                        }
                    }

                    // Sparar exkluderingsfilter
                    if (settings.ExcludeList != null)
                    {
                        foreach (string exclude in settings.ExcludeList)
                        {
                            // Med filter
                            childElement = doc.CreateElement("excludePattern");
                            childElement.InnerText = StringCryptoHelper.EncodeString(exclude);
                            element.AppendChild(childElement);
                        }
                        // The folder element is appended inside this check. FolderSettings
                        // replaces a null ExcludeList with an empty list, so the check passes for
                        // every entry and each folder is written.
                        root.AppendChild(element);
                    }
                }

                // Sparar globala inkluderingsfilter
                element = doc.CreateElement("globalIncludes");
                // globalIncludes is written even when the list is empty. Its patterns are plain
                // text, to match the reader.
                foreach (string include in this.globalSettings.IncludeList)
                {
                    XmlElement includeNode = doc.CreateElement("includePattern");
                    includeNode.InnerText = include;
                    element.AppendChild(includeNode);
                }
                root.AppendChild(element);

                // Sparar globala exkluderingsfilter
                if (this.globalSettings.ExcludeList != null)
                {
                    element = doc.CreateElement("globalExcludes");

                    foreach (string exclude in this.globalSettings.ExcludeList)
                    {
                        // Med filter
                        XmlElement excludeNode = doc.CreateElement("excludePattern");
                        excludeNode.InnerText = exclude;
                        element.AppendChild(excludeNode);
                    }

                    root.AppendChild(element);
                }

                // Events are switched off during the write, so this instance's own save does not
                // fire Changed and reload the file. watcher is still null when the 1.3 upgrade
                // save runs during construction.
                if (watcher != null)
                {
                    watcher.EnableRaisingEvents = false;
                }
                
                // This StreamWriter constructor overwrites the file and writes UTF-8, which agrees
                // with the declaration above.
                StreamWriter sw = new StreamWriter(this.settingsPath + "AlveRa.xml");
                doc.Save(sw);
                sw.Flush();
                sw.Dispose();

                // The loaded set now matches what was written, and the staging collections are
                // emptied. The visible set is the same before and after the save.
                this.folderSettings.Clear();

                // Ladda in inställningarna på nuvarande sätt
                foreach (FolderSettings settings in saveData)
                {
                    this.folderSettings.Add(settings.FolderName, settings);
                }

                this.newFolders.Clear();
                this.removedFolders.Clear();

                if (watcher != null)
                {
                    watcher.EnableRaisingEvents = true;
                }
            }
            finally
            {
                // Released in the reverse order of acquisition, so another caller never holds only
                // one of the two locks partway through.
                UnlockProperties();
                UnlockFile();
            }
        }

        /// <summary>
        /// Händer om inställningsfilen ändras
        /// </summary>
        private void SettingsChangedHandler(object sender, FileSystemEventArgs e)
        {
            // Ladda inställningarna
            LoadSettings();

            // The watcher raises Changed on a thread-pool thread, so subscribers get this event
            // off the UI thread, with the watcher as sender.
            SettingsChanged(sender, new EventArgs());
        }

        #region Publik interface

        public Guid GetGuid() 
        {
            return CoreSettings.guid;
        }

        /// <summary>
        /// Hämtar lista på alla mappar
        /// </summary>
        /// <param name="filter">Mappalternativ som mapparna ska ha, eller null för alla mappar</param>
        /// <returns>Lista på alla mappar eller till valt filter</returns>
        public List<FolderSettings> GetFolders(FolderOptions? filter)
        {
            // Returns copies made with the copy constructor. The scalar fields are copied, but the
            // include and exclude lists are the same List objects as in the stored entry, so
            // changing them changes the stored settings.
            LockProperties();
            
            List<FolderSettings> retval = new List<FolderSettings>();

            foreach (FolderSettings setting in this.folderSettings.Values)
            {
                if (!this.removedFolders.Contains(setting.FolderName) && 
                    !this.newFolders.ContainsKey(setting.FolderName))
                {
                    if (filter.HasValue)
                    {
                        // An entry matches when its options contain every flag in the filter.
                        // Asking for LocalFolder also returns loaded redirected folders, but that
                        // extra rule is not applied to staged entries below.
                        if (setting.Options.HasFlag(filter.Value) || (filter.Value == FolderOptions.LocalFolder && setting.Options.HasFlag(FolderOptions.RedirectedFolder)))
                        {
                            retval.Add(new FolderSettings(setting));
                        }
                    }
                    else
                    {
                        retval.Add(new FolderSettings(setting));
                    }
                }
            }

            foreach (FolderSettings setting in this.newFolders.Values)
            {
                if (filter.HasValue)
                {
                    if (setting.Options.HasFlag(filter.Value))
                    {
                        retval.Add(new FolderSettings(setting));
                    }
                }
                else
                {
                    retval.Add(new FolderSettings(setting));
                }
            }

            // The lock is released before sorting, because retval is a new list that no other
            // thread can see.
            UnlockProperties();

            retval.Sort(delegate(FolderSettings f1, FolderSettings f2)
            {
                return f1.FolderName.CompareTo(f2.FolderName);
            });

            return retval;
        }

        public FolderSettings GetFolder(string folderName)
        {
            // Exact, case-sensitive match against the merged view. It returns a copy, or null when
            // the folder is not there.
            foreach (FolderSettings settings in GetFolders(null))
            {
                if (settings.FolderName == folderName)
                {
                    return settings;
                }
            }

            return null;
        }

        /// <summary>
        /// Lägger till mapp
        /// </summary>
        /// <param name="folder">Sökväg samt mappnamn</param>
        /// <returns>Resultat av operationen</returns>
        public bool AddFolder(string folder, FolderOptions options, string username, string password, List<string> includeFilters, List<string> excludeFilters)
        {
            bool retval = false;

            LockProperties();
            // A folder that is still in folderSettings is refused even if it is marked removed. A
            // removed path can only be added again after a save has dropped it from the loaded
            // set.
            if (!this.folderSettings.ContainsKey(folder) && !this.newFolders.ContainsKey(folder))
            {
                this.newFolders.Add(folder, new FolderSettings { FolderName = folder, Options = options, UserName = username, Password = password, 
                                                                 IncludeList = includeFilters, ExcludeList = excludeFilters });

                retval = true;
            }

            UnlockProperties();

            if (retval)
            {
                // Subscribers are notified before the file is written. Adding then saves at once,
                // or only records a pending save while InhibitSave is on.
                SettingsChanged(this, new EventArgs());
                SaveSettings();
            }
            
            return retval;
        }


        /// <summary>
        /// Tar bort mapp
        /// </summary>
        /// <param name="folder">Sökväg samt mappnamn</param>
        /// <returns>Resultat av operationen</returns>
        public bool RemoveFolder(string folder)
        {
            bool retval = false;

            LockProperties();

            // Example: UpdateFolder("A") on a loaded A leaves A in removed and a new A in
            // newFolders. RemoveFolder("A") then fails the first test, because A is already marked
            // removed, and drops the staged A in the second branch, so A disappears from the
            // visible set.
            if (this.folderSettings.ContainsKey(folder) && !this.removedFolders.Contains(folder))
            {
                // Ta bort gammal mapp
                this.removedFolders.Add(folder);
                retval = true;
            }
            else if (this.newFolders.ContainsKey(folder))
            {
                // Ta bort ny mapp
                this.newFolders.Remove(folder);
                retval = true;
            }

            UnlockProperties();

            if (retval)
            {
                // Removal is only staged. It reaches the file with the next Save or any other
                // save, such as one from AddFolder or SetGlobalSettings.
                SettingsChanged(this, new EventArgs());
            }

            return retval;
        }

        /// <summary>
        /// Uppdaterar en mapp
        /// </summary>
        /// <param name="folder">Sökväg samt mappnamn</param>
        /// <returns>Resultat av operationen</returns>
        public bool UpdateFolder(string folder, FolderOptions options, string username, string password, List<string> includeFilters, List<string> excludeFilters)
        {
            bool retval = false;

            LockProperties();

            // Replacing a loaded entry stages it as both removed and new. The invariant on
            // newFolders means this Add cannot find the key already present.
            if (this.folderSettings.ContainsKey(folder) && !this.removedFolders.Contains(folder))
            {
                // Ta bort gammal nod och lägg till ny
                this.removedFolders.Add(folder);
                this.newFolders.Add(folder, new FolderSettings { FolderName = folder, Options = options, UserName = username, Password = password, 
                                                                 IncludeList = includeFilters, ExcludeList = excludeFilters });
                retval = true;
            }
            else if (this.newFolders.ContainsKey(folder))
            {
                // Uppdatera den nya noden
                this.newFolders[folder].Options = options;
                this.newFolders[folder].UserName = username;
                this.newFolders[folder].Password = password;
                this.newFolders[folder].IncludeList = includeFilters;
                this.newFolders[folder].ExcludeList = excludeFilters;

                retval = true;
            }

            UnlockProperties();

            if (retval)
            {
                SettingsChanged(this, new EventArgs());
            }

            return retval;
        }

        /// <summary>
        /// Hämtar storleken på backupen med de aktuella inställningarna
        /// </summary>
        public long GetBackupSize()
        {
            long retval = 0;
            NtImpersonator impersonator = null;
            // Uses the merged view, so staged additions, updates and removals count before they
            // are saved.
            List<FolderSettings> folders = GetFolders(null);

            // The NtPrivilege.Backup privilege object is held for the whole scan and disposed when
            // the using block ends.
            using (NtPrivileges backupPrivileges = new NtPrivileges(NtPrivilege.Backup))
            {
                foreach (FolderSettings folderSetting in folders)
                {
                    if (folderSetting.Options.HasFlag(FolderOptions.NetworkFolder) || folderSetting.Options.HasFlag(FolderOptions.RedirectedFolder))
                    {
                        // Impersonation is set up only when a user name is stored. The domain
                        // comes from the folder path through FileSystemHelper.GetDomainName.
                        if (folderSetting.UserName != string.Empty)
                        {
                            string domain = FileSystemHelper.GetDomainName(folderSetting.FolderName);
                            impersonator = new NtImpersonator(folderSetting.UserName, domain, folderSetting.Password);
                        }
                    }

                    // Access, COM, missing-directory and missing-file errors end the scan of the
                    // current folder without failing the total. Sizes already added for that
                    // folder stay in the result.
                    try
                    {
                        List<FileSystemEntry> files;

                        // The second argument turns on recursion, so IncludeSubDirs decides
                        // whether subfolder files are counted.
                        if (folderSetting.Options.HasFlag(FolderOptions.IncludeSubDirs))
                        {
                            files = FileSystemHelper.GetFiles(folderSetting.FolderName, true, false);
                        }
                        else
                        {
                            files = FileSystemHelper.GetFiles(folderSetting.FolderName, false, false);
                        }

                        foreach (FileSystemEntry file in files)
                        {
                            // A file counts only if Filter.FileValid accepts it under both the
                            // folder's patterns and the global patterns.
                            if (Filter.FileValid(file.FullName, folderSetting, globalSettings))
                            {
                                retval += file.Size;
                            }
                        }
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                    catch (System.Runtime.InteropServices.COMException)
                    {
                    }
                    catch (DirectoryNotFoundException)
                    {
                    }
                    catch (FileNotFoundException)
                    {
                    }
                    finally
                    {
                        if (impersonator != null)
                        {
                            impersonator.Dispose();
                        }
                    }
                }
            }

            return retval;
        }

        /// <summary>
        /// Sparar inställningarna till en XML-fil
        /// </summary>
        public bool Save()
        {
            // Returns true even when InhibitSave only deferred the save. Errors during the write
            // propagate as exceptions.
            SaveSettings();
            return true;
        }

        internal GlobalSettings GetGlobalSettings()
        {
            // Returns the live object, not a copy, so changes made through it take effect without
            // SetGlobalSettings and without a save.
            return this.globalSettings;
        }

        internal void SetGlobalSettings(IFilterSettings filterSettings)
        {
            if (filterSettings != null)
            {
                // Stores the caller's list objects themselves. A null argument leaves the globals
                // untouched and skips the save.
                this.globalSettings.IncludeList = filterSettings.IncludeList;
                this.globalSettings.ExcludeList = filterSettings.ExcludeList;

                // Spara direkt
                SaveSettings();
            }
        }

        public bool InhibitSave
        {
            get
            {
                return this.inhibitSave;
            }
            set
            {
                // Only an actual change has any effect. Turning the flag off while a request is
                // pending runs one save that covers every request made in the meantime.
                if (value != this.inhibitSave)
                {
                    this.inhibitSave = value;

                    if (this.pendingSave && !value)
                    {
                        this.pendingSave = false;
                        SaveSettings();
                    }
                }
            }
        }

        #endregion
    }
}
