/*
 * Keeps one in-memory copy of the application settings and stores it as Settings.xml under the
 * common application data folder. Most static properties read and write that copy through the
 * lazily created singleton, so changes stay in memory until Save writes the file. A machine-wide
 * named mutex makes every process that reads or writes the file take turns; Init, Save,
 * LoadSettings and the file-change handler each hold it around Load or SaveSettings. Init must run
 * once after construction: before that nothing has been read from disk and no file watcher exists.
 * When the watched file changes, the settings are reloaded and SettingChanged is raised, with a
 * one-second retry while the file is busy. Schedule helpers turn the stored update interval into a
 * start time or a next run time.
 */
using System;
using System.Timers;
using System.IO;
using System.Collections.Generic;
using Welmelio.Common.Security;
using System.Xml;
using Welmelio.Common.LogSystem;
using Microsoft.Win32;
using System.Reflection;
using System.Threading;
using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Welmelio.Common.Settings
{
    /// <summary>
    /// The private constructor runs only through Instance. It sets up paths, the mutex and a fresh
    /// uuid but reads no file, so callers need Init (or LoadSettings) before the properties reflect
    /// Settings.xml.
    /// </summary>
    public class SettingsManager
    {
        /// <summary>
        /// The field is volatile so the double-checked lock in Instance never hands out a reference
        /// before the constructor has finished on another thread.
        /// </summary>
        private static volatile SettingsManager instance = null;
        private static object syncObj = new object();
        
        /// <summary>
        /// The empty delegate lets SettingsChanged raise the event with no null check even when no
        /// one has subscribed. Handlers receive null event args.
        /// </summary>
        public event EventHandler SettingChanged = delegate { };
        /// <summary>
        /// This stays null until init runs. After that it is only set when enableFileWatcher is
        /// true.
        /// </summary>
        private FileAlterationMonitor watcher;
        /// <summary>
        /// The timer runs only after a reload attempt hit an IOException. While it is enabled,
        /// SettingsChanged ignores new change events, so a burst of events collapses into one
        /// retry.
        /// </summary>
        private System.Timers.Timer retryTimer;
        /// <summary>
        /// The named mutex is shared by every process that constructs this class. Each LockFile
        /// call must be paired with an UnlockFile call on the same thread.
        /// </summary>
        private Mutex fileMutex;
        /// <summary>
        /// This holds the UTC write time of Settings.xml at the last successful Load. It starts at
        /// the earliest file time, so any real write time compares as newer in SettingsChanged.
        /// </summary>
        private DateTime lastLoad;

        private string installPath = string.Empty;
        private string tempPath = string.Empty;
        private string pluginPath = string.Empty;
        private string uuid = string.Empty;
        private string license = string.Empty;
        private string licensePassword = string.Empty;
        private byte[] crypto = null;
        private bool useCrypto = true;
        private bool useProxy = false;
        private string proxyServer = string.Empty;
        private string proxyUser = string.Empty;
        private string proxyPassword = string.Empty;
        /// <summary>
        /// This is used by the Daily and Weekly methods: the hour and minute set the run time, and
        /// for Weekly the Day component is compared against a weekday number in GetNextUpdate. The
        /// file stores it as UTC ticks.
        /// </summary>
        private DateTime dayInterval = new DateTime(0);
        /// <summary>
        /// This is the period for the Time method. The file stores it as raw TimeSpan ticks.
        /// </summary>
        private TimeSpan timeInterval = TimeSpan.FromSeconds(0);
        /// <summary>
        /// This stays at the enum's default value until Load reads an updateInterval element or one
        /// of the SetUpdate methods runs.
        /// </summary>
        private UpdateIntervalMethod updateIntervalMethod;
        private BandwidthLimitMethod bandwidthLimitMethod;
        private double bandwidthLimitValue;
        private AutoUpdaterMethod autoUpdaterMethod = AutoUpdaterMethod.AutoUpdate;
        private bool useVSS = false;
        /// <summary>
        /// SaveSettings compares against this same literal to decide whether to write a loginServer
        /// element, so the two literals must change together.
        /// </summary>
        private string loginServer = "login.welmelio.example/welmelio";
        private bool isEnterprise = false;
        private bool unsafeSSL = false;
        private bool credentialsRequired = false;

        private UserRights userRights = UserRights.FULL;
        /// <summary>
        /// AddUserIfNotExist adds entries in lower case. Load replaces the whole list only when the
        /// file holds at least one user.
        /// </summary>
        private List<string> users = new List<string>();
        private string enterpriseKey = "";
        private string machineID = "";
        /// <summary>
        /// No member here assigns this besides its initializer, so init creates the watcher.
        /// </summary>
        private bool enableFileWatcher = true;
        private String redirectPath = string.Empty;

        private SettingsManager()
        {
            lastLoad = DateTime.FromFileTimeUtc(0);

            /* Only one instance allowed per machine */
            bool mutexCreateResult;

            // WorldSid is the Everyone group. Granting it full control lets processes running
            // under other accounts open the same mutex, and the Global\ prefix makes the name
            // visible across terminal sessions.
            MutexAccessRule accessRule = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.FullControl, AccessControlType.Allow);
            MutexSecurity lSecure = new MutexSecurity();
            lSecure.AddAccessRule(accessRule);
            // initiallyOwned is false, so creating the mutex does not lock it; LockFile does that.
            // The created-new flag is not read afterwards.
            fileMutex = new Mutex(false, "Global\\0E2DCABB-EFB2-4455-807F-1EC8B15AD0A8", out mutexCreateResult, lSecure);
            

            try
            {
                // OpenSubKey returns null when the key is missing, so GetValue then throws, and
                // the catch falls back to the folder of the running assembly. Either way the path
                // ends with a separator so later concatenation works.
                RegistryKey lKey = Registry.LocalMachine.OpenSubKey("Software\\Pelsavel\\Welmelio");
                this.installPath = lKey.GetValue("InstallPath").ToString() + Path.DirectorySeparatorChar;
            }
            catch (Exception)
            {
                this.installPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + Path.DirectorySeparatorChar;
            }

            // PluginDataPath goes through DataPath, which creates the parent folders on access.
            // This creates only the Plugins subfolder.
            if (!Directory.Exists(PluginDataPath))
            {
                Directory.CreateDirectory(PluginDataPath);
            }

            // SaveSettings writes a tempDataDir element only when this value differs from the
            // system temp path.
            this.tempPath = Path.GetTempPath();

            // Example of the check below: version 5.1 gives false, version 5.2 with a revision of
            // 3790 or higher stays true, and any major version of 6 or higher stays true. The
            // file's useVSS value, when present, overrides the result on Load.
            this.useVSS = true;

            //Ingen VSS på xp eller äldre då VSS saknar stöd
            if (Environment.OSVersion.Version.Major < 5 || (Environment.OSVersion.Version.Major == 5 && (Environment.OSVersion.Version.Minor < 2 || (Environment.OSVersion.Version.Minor == 2 && Environment.OSVersion.Version.Revision < 3790))))//Microsoft Windows XP, Server 2003 & ALL earlier environments 
            {
                this.useVSS = false;
            }
            // pluginPath is derived from installPath on every construction and is never written to
            // Settings.xml.
            this.pluginPath = Path.Combine(this.installPath, "Plugins") + Path.DirectorySeparatorChar;
            // Each construction makes a new GUID. Load replaces it with the file's uuid when one
            // exists. On a first run, SaveSettings writes this generated value, so it stays fixed
            // from then on.
            this.uuid = Guid.NewGuid().ToString("D");
            Log.Instance.WriteLine(LogLevel.Trace, "uuid - D -  " + this.uuid);
        }

        /// <summary>
        /// The file is loaded under the mutex before the watcher is attached. Change events
        /// therefore only arrive once the fields hold file values.
        /// </summary>
        private void init()
        {
            /* Load settings */
            LockFile();

            try
            {
                Load();
            }
            finally
            {
                UnlockFile();
            }

            // The 1000 ms period sets the retry delay. AutoReset keeps its default, so
            // retryTimer_Elapsed stops the timer itself to run one retry per start.
            retryTimer = new System.Timers.Timer(1000);
            retryTimer.Stop();
            retryTimer.Elapsed += new ElapsedEventHandler(retryTimer_Elapsed);

            if (enableFileWatcher)
            {
                watcher = new FileAlterationMonitor(DataPath, "Settings.xml");
                // Changes to Settings.xml reported by the monitor are routed to SettingsChanged.
                watcher.Changed += new FileSystemEventHandler(SettingsChanged);
            }
        }

        public static void Init()
        {
            Instance.init();
        }

        /// <summary>
        /// WaitOne blocks with no timeout. An AbandonedMutexException means the previous owner
        /// exited without releasing the mutex, and the library then gives ownership to this thread.
        /// Returning here therefore still counts as locked, and UnlockFile must still run.
        /// </summary>
        private void LockFile()
        {
            try
            {
                fileMutex.WaitOne();
            }
            catch (AbandonedMutexException)
            {
                return;
            }
        }

        private void UnlockFile()
        {
            // ReleaseMutex only succeeds on the thread that acquired the mutex. This is why every
            // caller pairs it with LockFile in a try/finally on the same thread.
            fileMutex.ReleaseMutex();
        }

        void retryTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // The timer is stopped before the retry so that Enabled is false again. Otherwise the
            // check in SettingsChanged would skip the reload this call is meant to perform.
            retryTimer.Stop();
            SettingsChanged(null, null);
        }
        /// <summary>
        /// This handler is reached from watcher events and from the retry timer, with null
        /// arguments in the second case. It reloads only when no retry is pending and the file's
        /// write time is newer than lastLoad. Because SaveSettings does not update lastLoad, this
        /// process's own saves also lead here and raise SettingChanged.
        /// </summary>
        void SettingsChanged(object sender, FileSystemEventArgs e)
        {
            FileInfo file = new FileInfo(DataPath + "Settings.xml");

            try
            {
                //Kontrollera att inte filen är under skrivning
                if (!retryTimer.Enabled && file.LastWriteTimeUtc > lastLoad)
                {
                    /* Load settings */
                    LockFile();

                    try
                    {
                        // Opening with FileShare.None throws an IOException while any other handle
                        // to the file is open, such as a writer that has not finished. The handle
                        // is closed right away so Load can open the file itself.
                        FileStream fs = new FileStream(DataPath + "Settings.xml", FileMode.Open, FileAccess.Read, FileShare.None);
                        fs.Close();

                        Load();
                    }
                    finally
                    {
                        UnlockFile();
                    }
                    // The event is raised after the mutex is released, on the thread that
                    // delivered the change event or ran the timer.
                    SettingChanged(this, null);
                }
            }
            catch (IOException)
            {
                //Vänta till filen är stängd igen
                retryTimer.Start();
            }
        }

        /// <summary>
        /// Builds the whole document from the current fields and overwrites Settings.xml, so
        /// elements not modeled here are dropped. This method takes no lock itself: Save holds the
        /// mutex around it, and Load calls it while its own caller holds the mutex.
        /// </summary>
        private void SaveSettings()
        {
            XmlElement xmlElem;
            XmlAttribute xmlAttr;
            XmlDocument xmlDoc = new XmlDocument();

            Log.Instance.WriteLine(LogLevel.Trace, "SaveSettings() ");

            xmlDoc.AppendChild(xmlDoc.CreateXmlDeclaration("1.0", "utf-8", null));
            xmlDoc.AppendChild(xmlDoc.CreateComment("Welmelio settings file"));

            XmlElement root = xmlDoc.CreateElement("settings");
            xmlDoc.AppendChild(root);


            #region Version
            xmlElem = xmlDoc.CreateElement("version");
            // This must equal the newest version Load accepts. Load rejects anything above 1.8 and
            // rewrites files at 1.5 or lower.
            xmlElem.InnerText = "1.8";
            root.AppendChild(xmlElem);

            #endregion

            #region LoginServer

            // When the login server is the default, the element is left out. Load then keeps the
            // field's initial value.
            if (loginServer != "login.welmelio.example/welmelio")
            {
                xmlElem = xmlDoc.CreateElement("loginServer");
                xmlElem.InnerText = loginServer;
                root.AppendChild(xmlElem);
            }

            #endregion

            #region UUID

            xmlElem = xmlDoc.CreateElement("uuid");
            xmlElem.InnerText = uuid;
            root.AppendChild(xmlElem);

            #endregion

            #region License

            xmlElem = xmlDoc.CreateElement("license");
            xmlElem.InnerText = license;
            root.AppendChild(xmlElem);

            #endregion

            #region EnterpriseKey

            xmlElem = xmlDoc.CreateElement("enterpriseKey");
            xmlElem.InnerText = enterpriseKey;
            root.AppendChild(xmlElem);

            #endregion

            #region MachineID

            xmlElem = xmlDoc.CreateElement("machineID");
            xmlElem.InnerText = machineID;
            root.AppendChild(xmlElem);

            #endregion

            #region Password

            xmlElem = xmlDoc.CreateElement("password");
            // The license password goes through EncodeString here, and Load applies DecodeString
            // to the same element.
            xmlElem.InnerText = StringCryptoHelper.EncodeString(licensePassword);
            root.AppendChild(xmlElem);

            #endregion

            #region Crypto

            xmlElem = xmlDoc.CreateElement("crypto");

            // The key is generated once, as 32 random bytes, and kept in the field, so every later
            // save writes the same bytes. When the file has a crypto element, Load restores it.
            if (crypto == null)
            {
                crypto = CryptoHelperBase.GenerateRandomBytes(32);
            }
            xmlElem.InnerText = Convert.ToBase64String(crypto);
            root.AppendChild(xmlElem);

            #endregion

            #region UseCrypto
            xmlElem = xmlDoc.CreateElement("useCrypto");
            // bool.ToString gives "True" or "False", which bool.Parse in Load accepts.
            xmlElem.InnerText = useCrypto.ToString();
            root.AppendChild(xmlElem);
            #endregion

            #region CredentialsRequired
            xmlElem = xmlDoc.CreateElement("credentialsRequired");
            xmlElem.InnerText = credentialsRequired.ToString();
            root.AppendChild(xmlElem);
            #endregion

            #region UseVSS

            xmlElem = xmlDoc.CreateElement("useVSS");
            xmlElem.InnerText = useVSS.ToString();
            root.AppendChild(xmlElem);

            #endregion

            #region UnsafeSSL

            xmlElem = xmlDoc.CreateElement("unsafeSSL");
            xmlElem.InnerText = unsafeSSL.ToString();
            root.AppendChild(xmlElem);

            #endregion

            #region TempPath
            // The element is written only for a temp path that differs from the system one. If it
            // is absent, Load leaves tempPath as it is.
            if (tempPath != Path.GetTempPath())
            {
                xmlElem = xmlDoc.CreateElement("tempDataDir");
                xmlElem.InnerText = tempPath;
                root.AppendChild(xmlElem);
            }
            #endregion

            #region Proxy

            // No separate flag is stored for the proxy. The presence of the proxy element is the
            // flag, and Load sets useProxy to true when it finds one.
            if (useProxy)
            {
                XmlElement proxyNode = xmlDoc.CreateElement("proxy");

                xmlElem = xmlDoc.CreateElement("server");
                xmlElem.InnerText = proxyServer;
                proxyNode.AppendChild(xmlElem);

                xmlElem = xmlDoc.CreateElement("user");
                xmlElem.InnerText = proxyUser;
                proxyNode.AppendChild(xmlElem);

                // This nested password comes after the root-level password in the document. Load
                // relies on that order when it takes the first password match.
                xmlElem = xmlDoc.CreateElement("password");
                xmlElem.InnerText = StringCryptoHelper.EncodeString(proxyPassword);
                proxyNode.AppendChild(xmlElem);

                root.AppendChild(proxyNode);
            }

            #endregion

            #region Update interval

            // The Default method writes nothing. The Manual method writes only the method
            // attribute, with empty text.
            if (updateIntervalMethod != UpdateIntervalMethod.Default)
            {
                xmlAttr = xmlDoc.CreateAttribute("method");
                xmlAttr.Value = updateIntervalMethod.ToString();

                xmlElem = xmlDoc.CreateElement("updateInterval");
                xmlElem.Attributes.Append(xmlAttr);

                switch (updateIntervalMethod)
                {
                    case UpdateIntervalMethod.Time:
                        // Time stores the period as TimeSpan ticks. For example, 2 hours is
                        // written as 72000000000.
                        xmlElem.InnerText = timeInterval.Ticks.ToString();
                        break;
                    case UpdateIntervalMethod.Daily:
                    case UpdateIntervalMethod.Weekly:
                        // Daily and Weekly values are converted to UTC before their ticks are
                        // stored. A value of Unspecified kind is treated as local time by
                        // ToUniversalTime. Load rebuilds the value as UTC and then converts it
                        // back to local time.
                        xmlElem.InnerText = dayInterval.ToUniversalTime().Ticks.ToString();
                        break;
                }

                root.AppendChild(xmlElem);
            }
            #endregion

            #region Bandwidth Limit

            if (bandwidthLimitMethod != BandwidthLimitMethod.None)
            {
                xmlAttr = xmlDoc.CreateAttribute("method");
                xmlAttr.Value = bandwidthLimitMethod.ToString();


                xmlElem = xmlDoc.CreateElement("bandwidthLimit");
                xmlElem.Attributes.Append(xmlAttr);

                // Both this ToString and the double.Parse in Load use the current culture's number
                // format.
                xmlElem.InnerText = bandwidthLimitValue.ToString();

                root.AppendChild(xmlElem);
            }

            #endregion

            #region UpdateChannel
            xmlElem = xmlDoc.CreateElement("autoUpdaterMethod");
            // The enum name is written here, and Load reads it back with Enum.Parse.
            xmlElem.InnerText = autoUpdaterMethod.ToString();
            root.AppendChild(xmlElem);
            #endregion

            #region LogLevel

            if (Log.Instance.NumberOfLogFiles != Log.DEFAULT_LOG_FILES)
            {
                // The log file count goes in the "nr" attribute rather than in the element text,
                // and only when it differs from the default. When the element is absent, Load
                // resets the count to the default.
                xmlAttr = xmlDoc.CreateAttribute("nr");
                xmlAttr.Value = "" + Log.Instance.NumberOfLogFiles;

                xmlElem = xmlDoc.CreateElement("numberOfLogFiles");
                xmlElem.Attributes.Append(xmlAttr);

                root.AppendChild(xmlElem);
            }
            // The log level is written only when it differs from the default. Unlike the file
            // count, Load does not reset it when the element is absent.
            if (Log.Instance.LogLevel != Log.DEFAULT_LOG_LEVEL)
            {
                xmlElem = xmlDoc.CreateElement("logLevel");
                xmlElem.InnerText = Log.Instance.LogLevel.ToString();
                root.AppendChild(xmlElem);
            }


            #endregion

            #region IsEnterprise

            xmlElem = xmlDoc.CreateElement("isEnterprise");
            xmlElem.InnerText = isEnterprise.ToString();
            root.AppendChild(xmlElem);

            #endregion

            #region RedirectPath
            xmlElem = xmlDoc.CreateElement("redirectPath");
            xmlElem.InnerText = redirectPath;
            root.AppendChild(xmlElem);
            #endregion

            #region UserRights

            xmlElem = xmlDoc.CreateElement("userRights");
            xmlElem.InnerText = userRights.ToString();
            root.AppendChild(xmlElem);

            #endregion

            #region Users

            // The users element is always written, even when empty. Load replaces the in-memory
            // list only when at least one user element exists.
            xmlElem = xmlDoc.CreateElement("users");

            foreach (string user in users)
            {
                XmlElement userElem = xmlDoc.CreateElement("user");
                userElem.InnerText = user;
                xmlElem.AppendChild(userElem);
            }
            root.AppendChild(xmlElem);

            #endregion

            xmlDoc.Save(DataPath + "Settings.xml");
        }

        /// <summary>
        /// Reads Settings.xml into the fields. Every element except version is optional, and an
        /// absent element leaves its field unchanged. A missing file is first written from the
        /// current fields and then read back. A malformed file is replaced the same way. Version
        /// errors, and parse errors outside the log file count, propagate to the caller.
        /// </summary>
        private void Load()
        {
            Boolean upgrade = false;
            try
            {
                XmlDocument xmlDoc = new XmlDocument();

                if (File.Exists(DataPath + "Settings.xml"))
                    xmlDoc.Load(DataPath + "Settings.xml");
                else
                {
                    // SaveSettings creates the file, so the recursive Load takes the other branch.
                    // The return skips parsing the empty document built here.
                    SaveSettings();
                    Load();
                    return;
                }


                #region Version
                XmlNodeList lNodes = xmlDoc.GetElementsByTagName("version");
                if (lNodes.Count > 0)
                {
                    // Examples: "1.8" loads normally. "1.5" loads and sets upgrade. "1.9" and
                    // "2.0" throw. "1" throws because the split gives a single part. "a.b" fails
                    // in int.Parse.
                    String[] versions = lNodes[0].InnerText.Split('.');
                    if (versions.Length < 2)
                    {
                        throw new IOException("Okänd version " + lNodes[0].InnerText);
                    }

                    int majorVer = int.Parse(versions[0]);
                    int minorVer = int.Parse(versions[1]);

                    if (majorVer > 1 || (majorVer == 1 && minorVer > 8))
                    {
                        throw new IOException("Inställningar kommer från en nyare version");
                    }
                    if (majorVer == 1 && minorVer <= 5)
                    {
                        upgrade = true;
                    }
                }
                else
                {
                    throw new IOException("Okänd version");
                }

                #endregion

                #region LoginServer

                lNodes = xmlDoc.GetElementsByTagName("loginServer");
                if (lNodes.Count > 0)
                {
                    loginServer = lNodes[0].InnerText;
                }

                #endregion

                #region UUID

                lNodes = xmlDoc.GetElementsByTagName("uuid");
                if (lNodes.Count > 0)
                {
                    uuid = lNodes[0].InnerText;
                }

                #endregion

                #region License

                lNodes = xmlDoc.GetElementsByTagName("license");
                if (lNodes.Count > 0)
                {
                    license = lNodes[0].InnerText;
                }

                #endregion

                #region EnterpriseKey

                lNodes = xmlDoc.GetElementsByTagName("enterpriseKey");
                if (lNodes.Count > 0)
                {
                    enterpriseKey = lNodes[0].InnerText;
                }

                #endregion

                #region RedirectPath

                lNodes = xmlDoc.GetElementsByTagName("redirectPath");
                if (lNodes.Count > 0)
                {
                    redirectPath = lNodes[0].InnerText;
                }

                #endregion

                #region MachineID

                lNodes = xmlDoc.GetElementsByTagName("machineID");
                if (lNodes.Count > 0)
                {
                    machineID = lNodes[0].InnerText;
                }

                #endregion

                #region Password
                // GetElementsByTagName searches the whole document in order. The first match is
                // the root-level license password because SaveSettings writes it before the proxy
                // block.
                lNodes = xmlDoc.GetElementsByTagName("password");
                if (lNodes.Count > 0)
                {
                    licensePassword = StringCryptoHelper.DecodeString(lNodes[0].InnerText);
                }

                #endregion

                #region Crypto
                lNodes = xmlDoc.GetElementsByTagName("crypto");
                if (lNodes.Count > 0)
                {
                    crypto = Convert.FromBase64String(lNodes[0].InnerText);
                }

                #endregion

                #region UseCrypto
                lNodes = xmlDoc.GetElementsByTagName("useCrypto");
                if (lNodes.Count > 0)
                {
                    useCrypto = bool.Parse(lNodes[0].InnerText);
                }

                #endregion

                #region CredentialsRequired
                lNodes = xmlDoc.GetElementsByTagName("credentialsRequired");
                if (lNodes.Count > 0)
                {
                    credentialsRequired = bool.Parse(lNodes[0].InnerText);
                }
                #endregion

                #region UseVSS
                lNodes = xmlDoc.GetElementsByTagName("useVSS");
                if (lNodes.Count > 0)
                {
                    useVSS = bool.Parse(lNodes[0].InnerText);
                }

                #endregion

                #region UnsafeSSL
                lNodes = xmlDoc.GetElementsByTagName("unsafeSSL");
                if (lNodes.Count > 0)
                {
                    unsafeSSL = bool.Parse(lNodes[0].InnerText);
                }

                #endregion

                #region TempPath
                lNodes = xmlDoc.GetElementsByTagName("tempDataDir");
                if (lNodes.Count > 0)
                {
                    tempPath = lNodes[0].InnerText;
                }
                #endregion

                #region Proxy

                // Children are looked up relative to the proxy element. A child that is missing
                // leaves its field unchanged.
                lNodes = xmlDoc.GetElementsByTagName("proxy");
                if (lNodes.Count > 0)
                {
                    useProxy = true;

                    XmlNode lProxyNode = lNodes[0].SelectSingleNode("server");
                    if (lProxyNode != null)
                    {
                        proxyServer = lProxyNode.InnerText;
                    }

                    lProxyNode = lNodes[0].SelectSingleNode("user");
                    if (lProxyNode != null)
                    {
                        proxyUser = lProxyNode.InnerText;
                    }

                    lProxyNode = lNodes[0].SelectSingleNode("password");
                    if (lProxyNode != null)
                    {
                        proxyPassword = StringCryptoHelper.DecodeString(lProxyNode.InnerText);
                    }
                }

                #endregion

                #region Uppdateringsintervall

                lNodes = xmlDoc.GetElementsByTagName("updateInterval");
                if (lNodes.Count > 0)
                {
                    // The attribute is compared against the enum names that SaveSettings writes.
                    // Any other name falls through to Default.
                    if (lNodes[0].Attributes["method"].Value == UpdateIntervalMethod.Time.ToString())
                    {
                        updateIntervalMethod = UpdateIntervalMethod.Time;
                        timeInterval = TimeSpan.FromTicks(long.Parse(lNodes[0].InnerText));
                    }
                    else if (lNodes[0].Attributes["method"].Value == UpdateIntervalMethod.Daily.ToString())
                    {
                        updateIntervalMethod = UpdateIntervalMethod.Daily;
                        // The stored ticks are read as UTC and converted to local time. This
                        // mirrors the ToUniversalTime call in SaveSettings.
                        dayInterval = new DateTime(long.Parse(lNodes[0].InnerText), DateTimeKind.Utc);
                        dayInterval = dayInterval.ToLocalTime();
                    }
                    else if (lNodes[0].Attributes["method"].Value == UpdateIntervalMethod.Weekly.ToString())
                    {
                        updateIntervalMethod = UpdateIntervalMethod.Weekly;
                        dayInterval = new DateTime(long.Parse(lNodes[0].InnerText), DateTimeKind.Utc);
                        dayInterval = dayInterval.ToLocalTime();
                    }
                    else if (lNodes[0].Attributes["method"].Value == UpdateIntervalMethod.Manual.ToString())
                    {
                        updateIntervalMethod = UpdateIntervalMethod.Manual;
                    }
                    else
                    {
                        updateIntervalMethod = UpdateIntervalMethod.Default;
                    }
                }

                #endregion

                #region Bandwith limit

                lNodes = xmlDoc.GetElementsByTagName("bandwidthLimit");
                if (lNodes.Count > 0)
                {
                    // Only PercentEstimate is recognized. Any other method switches the limit off
                    // and leaves bandwidthLimitValue unchanged.
                    if (lNodes[0].Attributes["method"].Value == BandwidthLimitMethod.PercentEstimate.ToString())
                    {
                        bandwidthLimitMethod = BandwidthLimitMethod.PercentEstimate;
                        bandwidthLimitValue = double.Parse(lNodes[0].InnerText);

                    }
                    else
                    {
                        bandwidthLimitMethod = BandwidthLimitMethod.None;
                    }


                }
                #endregion

                #region AutoUpdateDestination
                lNodes = xmlDoc.GetElementsByTagName("autoUpdaterMethod");
                if (lNodes.Count > 0)
                {
                    // Enum.Parse is case-sensitive here and throws ArgumentException for an
                    // unknown name. The catch below handles only XmlException, so that exception
                    // reaches the caller.
                    AutoUpdaterMethod method = (AutoUpdaterMethod)Enum.Parse(typeof(AutoUpdaterMethod), lNodes[0].InnerText);
                    autoUpdaterMethod = method;
                }
                #endregion

                #region LogLevel

                lNodes = xmlDoc.GetElementsByTagName("logLevel");
                if (lNodes.Count > 0)
                {
                    LogLevel logLevel = (LogLevel)Enum.Parse(typeof(LogLevel), lNodes[0].InnerText);
                    Log.Instance.LogLevel = logLevel;
                }

                lNodes = xmlDoc.GetElementsByTagName("numberOfLogFiles");
                if (lNodes.Count > 0)
                {
                    string logfiles = lNodes[0].Attributes["nr"].Value;
                    try
                    {
                        // A count that cannot be converted is ignored, and the previous count
                        // stays in effect.
                        Log.Instance.NumberOfLogFiles = Convert.ToInt32(logfiles);
                    }
                    catch (Exception)
                    {
                    }
                }
                else
                {
                    Log.Instance.NumberOfLogFiles = Log.DEFAULT_LOG_FILES;
                }
                #endregion

                #region User Rights
                lNodes = xmlDoc.GetElementsByTagName("userRights");
                if (lNodes.Count > 0)
                {
                    userRights = (UserRights)Enum.Parse(typeof(UserRights), lNodes[0].InnerText);
                }

                #endregion

                #region IsEnterprise
                lNodes = xmlDoc.GetElementsByTagName("isEnterprise");
                if (lNodes.Count > 0)
                {
                    isEnterprise = bool.Parse(lNodes[0].InnerText);
                }
                #endregion

                #region Users

                // The absolute path matches only user elements under settings/users, unlike the
                // tag-name searches above.
                lNodes = xmlDoc.SelectNodes("/settings/users/user");
                if (lNodes.Count > 0)
                {
                    users.Clear();
                    foreach (XmlNode lNodeUsers in lNodes)
                    {
                        users.Add(lNodeUsers.InnerText);

                    }
                }



                #endregion

                FileInfo fi = new FileInfo(DataPath + "Settings.xml");
                // The write time is read only after every element has been parsed. SettingsChanged
                // compares against it to skip files it has already loaded.
                lastLoad = fi.LastWriteTimeUtc;

                if (upgrade)
                {
                    // Rewriting the file in the 1.8 layout with the values just read gives it a
                    // newer write time than lastLoad, so a watcher event that follows reloads it
                    // once more.
                    SaveSettings();
                }
            }
            catch (XmlException e)
            {
                Log.Instance.WriteLine(LogLevel.Debug, e.Message);
                Log.Instance.WriteLine(LogLevel.Trace, e.StackTrace);
                Log.Instance.WriteLine(LogLevel.Notice, "Inställningsfil korrupt, ny inställningsfil skapas.");

                SaveSettings();
                Load();
            }
        }

        /// <summary>
        /// These Internal setters only change memory. The static wrappers call them, and a Save
        /// call is needed to persist the change.
        /// </summary>
        private void InternalSetUpdateDefault()
        {
            updateIntervalMethod = UpdateIntervalMethod.Default;
        }

        private void InternalSetUpdateManual()
        {
            updateIntervalMethod = UpdateIntervalMethod.Manual;
        }

        private void InternalSetUpdateTime(TimeSpan time)
        {
            updateIntervalMethod = UpdateIntervalMethod.Time;
            timeInterval = time;
        }

        private void InternalSetUpdateDaily(DateTime time)
        {
            updateIntervalMethod = UpdateIntervalMethod.Daily;
            dayInterval = time;
        }

        private void InternalSetUpdateWeekly(DateTime time)
        {
            updateIntervalMethod = UpdateIntervalMethod.Weekly;
            dayInterval = time;
        }

        private void InternalSetBandwidthLimitPercentEstimate(double percent)
        {
            // The value is stored before the method is switched, so GetNextUpdate and
            // BandwidthLimitValue never pair PercentEstimate with an old value.
            bandwidthLimitValue = percent;
            bandwidthLimitMethod = BandwidthLimitMethod.PercentEstimate;
        }

        private void InternalSetBandwidthLimitNone()
        {
            // The value is kept in memory, but SaveSettings writes nothing while the method is
            // None, so the value is gone after the next save and reload.
            bandwidthLimitMethod = BandwidthLimitMethod.None;
        }

        public static SettingsManager Instance
        {
            // The getter uses double-checked locking: the lock is taken only while no instance
            // exists, and the second null check stops two threads that both waited from each
            // constructing one.
            get
            {
                if (instance == null)
                {
                    lock (syncObj)
                    {
                        if (instance == null)
                        {
                            instance = new SettingsManager();
                        }
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// This wrapper writes the file under the mutex. It does not change lastLoad, so the
        /// watcher's event for this write still reloads the file and raises SettingChanged.
        /// </summary>
        public static void Save()
        {
            Log.Instance.WriteLine(LogLevel.Debug, "Saving settings: Aquire lock ");
            /* Save settings */
            Instance.LockFile();

            try
            {
                Log.Instance.WriteLine(LogLevel.Debug, "Saving settings ");
                Instance.SaveSettings();
            }
            finally
            {
                Log.Instance.WriteLine(LogLevel.Debug, "Saving settings: Release lock ");
                Instance.UnlockFile();
            }
        }


        /// <summary>
        /// This wrapper rereads the file under the mutex. Unlike the watcher path, it does not
        /// raise SettingChanged.
        /// </summary>
        public static void LoadSettings()
        {
            Log.Instance.WriteLine(LogLevel.Debug, "Loading settings: Aquire lock ");
            /* Load settings */
            Instance.LockFile();

            try
            {
                Log.Instance.WriteLine(LogLevel.Debug, "Loading settings ");
                Instance.Load();
            }
            finally
            {
                Log.Instance.WriteLine(LogLevel.Debug, "Loading settings: Release lock ");
                Instance.UnlockFile();
            }
        }

        public static string InstallPath
        {
            get
            {
                // Without an instance, the getter computes the same value the constructor would.
                // It does not construct the singleton, so no mutex or folders are created.
                if (instance == null)
                {
                    try
                    {
                        return Registry.LocalMachine.OpenSubKey("Software\\Pelsavel\\Welmelio", false).GetValue("InstallPath").ToString() + Path.DirectorySeparatorChar;
                    }
                    catch (Exception)
                    {
                        return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + Path.DirectorySeparatorChar;
                    }
                }
                else
                {
                    return Instance.installPath;
                }
            }
        }

        public static string Version
        {
            get
            {
                try
                {
                    // Any failure, such as a missing key or value, returns "0".
                    return Registry.LocalMachine.OpenSubKey("Software\\Pelsavel\\Welmelio", false).GetValue("Version").ToString();
                }
                catch (Exception)
                {
                    return "0";
                }
            }
            set
            {
                // A failure writing the first key is ignored silently. A failure on the uninstall
                // key is logged as Critical. Each write is tried independently.
                try
                {
                    Registry.LocalMachine.OpenSubKey("Software\\Pelsavel\\Welmelio", true).SetValue("Version", value);
                }
                catch (Exception)
                {
                }
                try
                {
                    Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Welmelio", true).SetValue("DisplayVersion", value);
                }
                catch (Exception e)
                {
                    Log.Instance.WriteLine(LogLevel.Critical, e.Message);
                }
            }
        }

        /// <summary>
        /// Every file path in this class is built from this folder. The folder is created on each
        /// access when it is missing, so callers can write to it right away.
        /// </summary>
        public static string DataPath
        {
            get
            {
                string appdata = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

                appdata = Path.Combine(appdata, "Pelsavel");
                appdata = Path.Combine(appdata, "Welmelio") + Path.DirectorySeparatorChar;

                // Se till att alla foldrar finns
                if (!Directory.Exists(appdata))
                {
                    Directory.CreateDirectory(appdata);
                }

                return appdata;
            }
        }

        public static string LogPath
        {
            get
            {
                // The Log subfolder of DataPath is created on access when it is missing.
                string appdata = DataPath + "Log" + Path.DirectorySeparatorChar;

                // Se till att alla foldrar finns
                if (!Directory.Exists(appdata))
                {
                    Directory.CreateDirectory(appdata);
                }

                return appdata;
            }
        }

        public static string PluginDataPath
        {
            get
            {
                // Unlike DataPath and LogPath, this getter creates nothing. The constructor
                // creates the folder.
                return DataPath + "Plugins" + Path.DirectorySeparatorChar;
            }
        }

        public static string TempPath
        {
            get
            {
                // When no instance exists, the system temp path is returned without constructing
                // one. The setter does construct the instance and changes memory only, until Save
                // writes a tempDataDir element.
                if (instance != null)
                {
                    return Instance.tempPath;
                }
                else
                {
                    return Path.GetTempPath();
                }
            }
            set
            {
                Instance.tempPath = value;
            }
        }

        public static string PluginPath
        {
            get
            {
                // pluginPath is computed in the constructor and is never saved, so a value set
                // here is lost when the process ends.
                return Instance.pluginPath;
            }
            set
            {
                Instance.pluginPath = value;
            }
        }

        public static string UUID
        {
            get
            {
                return Instance.uuid;
            }
        }

        public static string License
        {
            get
            {
                return Instance.license;
            }
            set
            {
                Instance.license = value;
            }
        }

        public static byte[] Crypto
        {
            get
            {
                // The key is null until Load finds a crypto element or SaveSettings generates one.
                return Instance.crypto;
            }
            set
            {
                Instance.crypto = value;
            }
        }

        public static bool UseCrypto
        {
            get
            {
                return Instance.useCrypto;
            }
            set
            {
                Instance.useCrypto = value;
            }
        }

        public static bool UseVSS
        {
            get
            {
                return Instance.useVSS;
            }
            set
            {
                Instance.useVSS = value;
            }
        }

        public static string Password
        {
            get
            {
                return Instance.licensePassword;
            }
            set
            {
                Instance.licensePassword = value;
            }
        }

        public static bool UseProxy
        {
            get
            {
                return Instance.useProxy;
            }
            set
            {
                Instance.useProxy = value;
            }
        }

        public static string ProxyServer
        {
            get
            {
                return Instance.proxyServer;
            }
            set
            {
                Instance.proxyServer = value;
            }
        }

        public static string ProxyUser
        {
            get
            {
                return Instance.proxyUser;
            }
            set
            {
                Instance.proxyUser = value;
            }
        }

        public static string ProxyPassword
        {
            get
            {
                return Instance.proxyPassword;
            }
            set
            {
                Instance.proxyPassword = value;
            }
        }

        [Obsolete("Notifier is always running")]
        public static bool ShowInSystray
        {
            get
            {
                try
                {
                    // The getter is true only when the Run entry equals the notifier executable
                    // path under InstallPath wrapped in double quotes. A missing key or value
                    // throws and returns false.
                    return Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run", false).GetValue("WelmelioNotifier").ToString() == "\"" + InstallPath + "WelmelioNotifier.exe" + "\"";

                }
                catch (Exception)
                {
                    return false;
                }
            }
            set
            {
                try
                {
                    RegistryKey key = Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run", true);
                    if (value == true)
                    {
                        // The notifier is started only when there is no Run entry yet and no
                        // process with that name is running, so enabling twice does not start a
                        // second copy.
                        if (key.GetValue("WelmelioNotifier", null) == null && Process.GetProcessesByName("WelmelioNotifier").Length == 0)
                        {
                            Process.Start(InstallPath + "WelmelioNotifier.exe");
                        }
                        key.SetValue("WelmelioNotifier", "\"" + InstallPath + "WelmelioNotifier.exe" + "\"");
                    }
                    else
                    {
                        if (key.GetValue("WelmelioNotifier", null) != null)
                        {
                            key.DeleteValue("WelmelioNotifier");

                            // After the Run entry is removed, lbipc.dat in DataPath has its write
                            // time set to now, or is created empty when it does not exist.
                            if (File.Exists(DataPath + "lbipc.dat"))
                            {
                                File.SetLastWriteTimeUtc(DataPath + "lbipc.dat", DateTime.UtcNow);
                            }
                            else
                            {
                                File.Create(DataPath + "lbipc.dat").Close();
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        public static UpdateIntervalMethod UpdateIntervalMethod
        {
            get
            {
                return Instance.updateIntervalMethod;
            }
        }

        public static BandwidthLimitMethod BandwidthLimitMethod
        {
            get
            {
                return Instance.bandwidthLimitMethod;
            }
        }


        public static double BandwidthLimitValue
        {
            get
            {
                return Instance.bandwidthLimitValue;
            }
        }

        public static AutoUpdaterMethod AutoUpdaterMethod
        {
            get
            {
                return Instance.autoUpdaterMethod;
            }
            set
            {
                Instance.autoUpdaterMethod = value;
            }
        }

        /// <summary>
        /// Returns the value the current interval method implies rather than a concrete next time.
        /// The hour comes from BackupStartTime in MainSettings.xml, and any read or conversion
        /// failure keeps the default of 4.
        /// </summary>
        public static DateTime GetUpdateTime()
        {
            int hour = 4;
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(DataPath + "MainSettings.xml");
                if (xmlDoc != null)
                {
                    XmlNode foundNode = xmlDoc.SelectSingleNode("//BackupStartTime");
                    if (foundNode != null)
                    {
                        hour = Convert.ToInt32(Convert.ToString(foundNode.InnerText));
                    }
                }
            }
            catch (Exception)
            {
            }

            if (Instance.updateIntervalMethod == UpdateIntervalMethod.Default)
            {
                // For Default, only the hour matters: the date is the first day of year one, for
                // example 04:00 when nothing was read.
                return new DateTime(1, 1, 1, hour, 0, 0,
                    DateTimeKind.Local);
            }

            if (Instance.updateIntervalMethod == UpdateIntervalMethod.Manual)
            {
                return DateTime.MaxValue;
            }

            // Tid som går på varje backup
            if (Instance.updateIntervalMethod == UpdateIntervalMethod.Time)
            {
                // The period ticks become a date counted from year one. For example, a 6-hour
                // period gives 06:00 on the first day.
                return new DateTime(Instance.timeInterval.Ticks, DateTimeKind.Local);
            }

            // Daily and Weekly get a copy of dayInterval with the same ticks and kind.
            return new DateTime(Instance.dayInterval.Ticks, Instance.dayInterval.Kind);
        }

        /// <summary>
        /// These wrappers change memory only. Save must be called for the choice to reach
        /// Settings.xml.
        /// </summary>
        public static void SetUpdateDefault()
        {
            Instance.InternalSetUpdateDefault();
        }

        public static void SetUpdateManual()
        {
            Instance.InternalSetUpdateManual();
        }

        public static void SetUpdateTime(TimeSpan time)
        {
            Instance.InternalSetUpdateTime(time);
        }

        public static void SetUpdateDaily(DateTime time)
        {
            Instance.InternalSetUpdateDaily(time);
        }

        public static void SetUpdateWeekly(DateTime time)
        {
            Instance.InternalSetUpdateWeekly(time);
        }

        /// <summary>
        /// Computes the next run time from the current local time. Default always adds 4 hours and
        /// ignores the hour that GetUpdateTime reads. Manual never runs, and Time adds one period.
        /// </summary>
        public static DateTime GetNextUpdate()
        {
            DateTime now = DateTime.Now;
            switch (Instance.updateIntervalMethod)
            {
                case UpdateIntervalMethod.Default:
                    now = now.AddHours(4);
                    break;
                case UpdateIntervalMethod.Manual:
                    now = DateTime.MaxValue;
                    break;
                case UpdateIntervalMethod.Time:
                    now = now.AddTicks(Instance.timeInterval.Ticks);
                    break;
                case UpdateIntervalMethod.Daily:
                    // Example: at 14:30 with a stored 03:15, the hour is already past, so the run
                    // moves to tomorrow at 03:15. At 02:00, it stays today at 03:15.
                    if (now.Hour > Instance.dayInterval.Hour || (now.Hour == Instance.dayInterval.Hour && now.Minute >= Instance.dayInterval.Minute))
                    {
                        now = now.AddDays(1);
                    }
                    // Only the hour and minute are replaced. The seconds and fractions of a second
                    // of the current time carry over into the result.
                    now = now.AddHours(-now.Hour);
                    now = now.AddHours(Instance.dayInterval.Hour);
                    now = now.AddMinutes(-now.Minute);
                    now = now.AddMinutes(Instance.dayInterval.Minute);
                    break;
                case UpdateIntervalMethod.Weekly:
                    // Sunday (0) is mapped to 7 so it sorts after the other weekdays, Monday 1 to
                    // Saturday 6. The stored Day of dayInterval is compared against this number.
                    int weekday = (int)now.DayOfWeek;
                    if (weekday == 0) weekday = 7;
                    // On the stored weekday, once the stored hour and minute have been reached,
                    // the branch that moves to the next week is taken.
                    if (weekday > Instance.dayInterval.Day || (weekday == Instance.dayInterval.Day && now.Hour > Instance.dayInterval.Hour) || (weekday == Instance.dayInterval.Day && now.Hour == Instance.dayInterval.Hour && now.Minute >= Instance.dayInterval.Minute))
                    {
                        // daysPassed is how many days have passed since the stored weekday. Example:
                        // today is Thursday (4) and the stored day is 2, so daysPassed is 2 and the result
                        // is 5 days ahead, on the following Tuesday.
                        int daysPassed = weekday - Instance.dayInterval.Day;
                        now = now.AddDays(7 - daysPassed);
                    }
                    else
                    {
                        // Before the stored weekday, the run moves forward by the difference. For
                        // example, Monday (1) with a stored 3 gives 2 days ahead.
                        now = now.AddDays(Instance.dayInterval.Day - weekday);
                    }
                    // As in the Daily branch, the hour and minute are replaced while the current
                    // seconds carry over.
                    now = now.AddHours(-now.Hour);
                    now = now.AddHours(Instance.dayInterval.Hour);
                    now = now.AddMinutes(-now.Minute);
                    now = now.AddMinutes(Instance.dayInterval.Minute);
                    break;
            }

            return now;
        }

        public static void SetBandwidthLimitPercentEstimate(double percent)
        {
            Instance.InternalSetBandwidthLimitPercentEstimate(percent);
        }

        public static void SetBandwidthLimitNone()
        {
            Instance.InternalSetBandwidthLimitNone();
        }

        public static string LoginServer
        {
            get
            {
                return Instance.loginServer;
            }
            set
            {
                // The setter changes memory only. SaveSettings writes the element only when the
                // value differs from the default literal.
                Instance.loginServer = value;
            }
        }

        public static bool IsEnterprise
        {
            get
            {
                return Instance.isEnterprise;
            }
            set
            {
                Instance.isEnterprise = value;
            }
        }

        /// <summary>
        /// Hämta användarens rättigheter
        /// </summary>
        public static UserRights UserRights
        {
            get
            {

                return Instance.userRights;
            }
            set
            {
                // The file is saved only on an actual change, and Save takes the mutex itself.
                if (Instance.userRights != value)
                {
                    Instance.userRights = value;
                    Save();
                }
            }
        }

        /// <summary>
        /// Lista med användare som har tillgång till en headlessbackup
        /// </summary>
        public static List<string> getUsers()
        {
            // The list itself is returned, not a copy. Changes made by the caller alter the
            // settings directly and are written on the next Save.
            return Instance.users;
        }


        /// <summary>
        ///  Lägg till användare och spara inställningarna om de ej finns i listan
        /// </summary>
        public static void AddUserIfNotExist(string accountName)
        {
            Instance.iAddUserIfNotExist(accountName);
        }

        /// <summary>
        /// The account name is lower-cased and added unless it is already present or its part after
        /// a backslash is "system". For example, "NT AUTHORITY\SYSTEM" is skipped and "HOST\Backup"
        /// is stored as "host\backup". A name with no backslash leaves user empty, so only the
        /// duplicate check applies.
        /// </summary>
        private void iAddUserIfNotExist(string accountName)
        {
            string user = String.Empty;
            string[] splitted = accountName.Split('\\');
            if (splitted.Length > 1)
            {
                user = splitted[1].ToLower();

            }
            if (!users.Contains(accountName.ToLower()) && user.Equals("system") == false)
            {
                users.Add(accountName.ToLower());
                // The file is saved only when a user was actually added.
                Save();
            }
        }

        /// <summary>
        /// Schemanyckel för företagslicens
        /// </summary>
        public static string EnterpriseKey
        {
            get
            {
                return Instance.enterpriseKey;
            }
            set
            {
                Instance.enterpriseKey = value;
            }
        }

        /// <summary>
        /// Datorns unika identitet i molnet
        /// </summary>
        public static string MachineID
        {
            get
            {
                return Instance.machineID;
            }
            set
            {
                Instance.machineID = value;
            }
        }

        /// <summary>
        /// Pekar på om vi ska ha stöd för ssl som inte är godkänd
        /// </summary>
        public static bool UnsafeSSL
        {
            get
            {
                return Instance.unsafeSSL;
            }
            set
            {
                Instance.unsafeSSL = value;
            }
        }

        /// <summary>
        /// Hämta sökväg till credentials-filen
        /// </summary>
        public static string getCredentialsPath()
        {
            // Only the path is built here. The file is not created or checked, though DataPath
            // ensures its folder exists.
            return DataPath + "credentials.xml";
        }

        /// <summary>
        /// Kommer tidigare credentials att krävas för att komma åt moln och organisation
        /// </summary>
        public static bool CredentialsRequired
        {
            get
            {
                return instance.credentialsRequired;
            }
            set
            {
                // The file is saved only when the value changes.
                if (instance.credentialsRequired != value)
                {
                    instance.credentialsRequired = value;
                    Save();
                }
            }
        }

        public static String RedirectPath
        {
            get
            {
                return instance.redirectPath;
            }
            set
            {
                // The comparison uses the current value's Equals, and the file is saved only when
                // the path changes.
                if (instance.redirectPath.Equals(value) == false)
                {
                    instance.redirectPath = value;
                    Save();
                }
            }

        }

    }
}
