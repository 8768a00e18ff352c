/*
 * Holds the state shared by the plugin's handlers: one settings object, the preferred handler
 * instance, the plugin's temp directory and the id of the remote root directory. Constructing any
 * handler registers it as Instance, preferring a DatabaseGUIHandler, and prunes temp entries older
 * than seven days. A backup run then creates and deletes temp files through getTempDir,
 * getTempFile and deleteTemp. The class also implements the IPlugin members, including a backup
 * size estimate that uses the same database selection as a backup run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Reflection;
using Welmelio.Common.Presentation;
using Welmelio.Common.PluginSystem;
using Welmelio.Common.Communication;
using Welmelio.Common.Security;
using Welmelio.Common.IO;
using Welmelio.Common.Settings;
using Welmelio.Common.LogSystem;

namespace MSSQLExpressPlugin {
abstract class DatabasePluginBase : IPlugin {
    protected static IMainUI _mainUI = null;
    /// <summary>
    /// Fixed plugin id. It names the temp directory (D format) and the remote root directory (B
    /// format), and is returned as Identifier.
    /// </summary>
    private static Guid theguid = new Guid("{16a6c13c-6841-4d8b-a19f-b367fec402be}");

    private static DatabaseSettings _settings = null;
    private static DatabasePluginBase _dbpbinstance = null;

    /// <summary>
    /// Get a settings object (mssqlexpressplugin.xml)
    /// </summary>
    /// <returns>Settings to be used</returns>
    public DatabaseSettings getSettings() {
        // Static and created on first use, so every handler shares one settings object;
        // Synchronize reloads it before each run.
        if (_settings == null)
            _settings = new DatabaseSettings(SettingsManager.PluginDataPath + @"\mssqlexpressplugin.xml");
        return _settings;
    }

    private Nullable<UInt64> _defaultRoot = null;

    /// <summary>
    /// Per-instance cache of the remote root id. Up to four attempts are made to get or create the
    /// directory, and an exception is thrown if none returns a value. Once the id is found, later
    /// calls make no remote call.
    /// </summary>
    public UInt64 GetDefaultRoot() {
        if (!_defaultRoot.HasValue) {
            _defaultRoot = CommHelper.GetOrCreateDirectory(DatabasePluginBase.guid.ToString("B"), null);
        }
        if (!_defaultRoot.HasValue)
            _defaultRoot = CommHelper.GetOrCreateDirectory(DatabasePluginBase.guid.ToString("B"), null);
        if (!_defaultRoot.HasValue)
            _defaultRoot = CommHelper.GetOrCreateDirectory(DatabasePluginBase.guid.ToString("B"), null);
        if (!_defaultRoot.HasValue)
            _defaultRoot = CommHelper.GetOrCreateDirectory(DatabasePluginBase.guid.ToString("B"), null);
        if (!_defaultRoot.HasValue)
            throw new Exception("Kunde inte öppna katalog på servern.");

        return (UInt64)_defaultRoot;
    }

    /// <summary>
    /// Event is raised when the plugin is disposed.
    /// </summary>
	public event EventHandler Disposed = delegate {};

	public DatabasePluginBase() {
        // Instance keeps the first handler constructed, except that a DatabaseGUIHandler replaces
        // a non-GUI one; a second GUI handler does not replace the first.
        if (_dbpbinstance != null) {
            // Don't override the GUI handler with another handler
            if (!(_dbpbinstance is DatabaseGUIHandler) && this is DatabaseGUIHandler) {
                _dbpbinstance = this;
            }
        } else {
            _dbpbinstance = this;
        }

        // Every construction prunes stale temp content, starting at the plugin's temp root.
        cleanUpTemp(null);
	}

    /// <summary>
    /// Dispose available resources.
    /// </summary>
    public void Dispose() {
		// Only raises Disposed; nothing else is released.
		Disposed(this, null);
	}

	public void Initialize() {
	}

    public static DatabasePluginBase Instance {
        get {
            return _dbpbinstance;
        }
    }

    /// <summary>
    /// Recursively deletes files and directories whose last write is more than seven days old.
    /// Directory.Delete is not recursive, so a directory that still holds newer files throws; like
    /// any other failure, that is logged and ignored.
    /// </summary>
    private static void cleanUpTemp(string path) {
        if (path == null)
            path = getTempDir(null);
        try {
            if (Directory.Exists(path)) {
                foreach (string file in Directory.GetFiles(path)) {
                    cleanUpTemp(file);
                }
                foreach (string directory in Directory.GetDirectories(path)) {
                    cleanUpTemp(directory);
                }
                if (Directory.GetLastWriteTime(path).AddDays(7) < DateTime.Now) {
                    Directory.Delete(path);
                    Log.Instance.WriteLine(LogLevel.Debug, "Tog bort katalog: " + path);
                }
            } else {
                if (File.GetLastWriteTime(path).AddDays(7) < DateTime.Now) {
                    File.Delete(path);
                    Log.Instance.WriteLine(LogLevel.Debug, "Tog bort fil: " + path);
                }
            }
        } catch (Exception e) {
            Log.Instance.WriteLine(LogLevel.Error, "Kunde inte ta bort: '" + path + "'. Felmeddelande: " + e.Message);
        }
    }

    /// <summary>
    /// Removes a file or a whole tree regardless of age, setting each file's attributes to Normal
    /// first so read-only files can be deleted. Errors are logged, not thrown, so a file that
    /// cannot be deleted also leaves its parent directories in place.
    /// </summary>
    public static void deleteTemp(string path) {
        try {
            if (Directory.Exists(path)) {
                foreach (string file in Directory.GetFiles(path)) {
                    deleteTemp(file);
                }
                foreach (string directory in Directory.GetDirectories(path)) {
                    deleteTemp(directory);
                }
                Directory.Delete(path);
                Log.Instance.WriteLine(LogLevel.Debug, "Tog bort katalog: " + path);
            } else {
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
                Log.Instance.WriteLine(LogLevel.Debug, "Tog bort fil: " + path);
            }
        } catch (Exception e) {
            Log.Instance.WriteLine(LogLevel.Error, "Kunde inte ta bort: " + path + ". Felmeddelande: " + e.Message);
        }
    }

    /// <summary>
    /// Returns the plugin temp root, or a subdirectory of it, created if missing and always ending
    /// in a backslash. Example: getTempDir("tmp") gives TempPath, then the GUID, then \tmp\, while
    /// null gives the root with a trailing backslash. The replace collapses the doubled backslash
    /// left by a subdir that already ends in one.
    /// </summary>
    public static string getTempDir(string subdir) {
        if (!Directory.Exists(SettingsManager.TempPath + DatabasePluginBase.theguid.ToString("D")))
            Directory.CreateDirectory(SettingsManager.TempPath + DatabasePluginBase.theguid.ToString("D"));

        string path = SettingsManager.TempPath + DatabasePluginBase.theguid.ToString("D") + @"\";
        if (subdir != null)
            subdir += @"\";

        path += subdir;
        // Korrigera dubbelbackslasher
        path = path.Replace("\\\\", @"\");

        if (!Directory.Exists(path))
            Directory.CreateDirectory(path);

        return path;
    }
    /// <summary>
    /// Every temp file goes in "tmp", which Synchronize deletes as a whole at the end of a run.
    /// A new GUID in each name keeps two calls within one clock tick apart.
    /// </summary>
    public static string getTempFile(string pattern) {
        return getTempDir("tmp") + DateTime.Now.Ticks + "." + Guid.NewGuid().ToString("N") + "." + pattern;
    }

    public static Guid guid {
        get {
            return DatabasePluginBase.theguid;
        }
    }

    public static IMainUI mainUI {
        get {
            return _mainUI;
        }
    }

    #region IPlugin implementation
    public string DisplayName {
        get {
            return "Welmelio - Databasmodul för SQL Server Express";
        }
    }

    public string Version {
        get {
            return FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
        }
    }

    public Guid Identifier {
        get {
            return guid;
        }
    }

    public int SortOrder {
        get {
            return 670;
        }
    }

    /// <summary>
    /// Sums connector.GetBackupSize over the databases a backup run would select through
    /// FullDatabaseBackup. backedupDatabases is fresh for each connection, so duplicate UIDs are
    /// dropped only within one connection. A database whose size lookup throws adds nothing.
    /// </summary>
    public long GetBackupSize() {
        long total = 0;
        foreach (string connectionInfo in DatabasePluginBase.Instance.getSettings().getList("Connections")) {
            Log.Instance.WriteLine(LogLevel.Debug, "GetBackupSize: connectionInfo: " + connectionInfo);

            List<string> backedupDatabases = new List<string>();

            DatabaseConnector connector = DatabaseConnectorTools.getConnector(connectionInfo);
            // A connection string with no matching connector is logged and skipped.
            if (connector == null) {
                Log.Instance.WriteLine(LogLevel.Error, "Kunde inte hitta anslutningsmetod för: " + connectionInfo);
                continue;
            }
            DatabasePluginInstance dbpi = new DatabasePluginInstance(this, connector);
            List<string> databases = null;
            try {
                databases = dbpi.connector.listDatabases();
            } catch (Exception e) {
                Log.Instance.WriteLine(LogLevel.Error, "GetBackupSize: Kunde inte hämta lista över databaser från: " + connector.getDisplayName() + ". Fel: " + e.Message);
                continue;
            }
            foreach (string dbname in databases) {
                if (dbpi.getBackupDataBase(dbname)) {
                    try {
                        string serverAndDatabaseUID = Utils.serverAndDatabaseUID(dbpi.connector, dbname);

                        if (backedupDatabases.Contains(serverAndDatabaseUID))
                            continue; // don't doublebackup!
                        backedupDatabases.Add(serverAndDatabaseUID);

                        total += dbpi.connector.GetBackupSize(dbname);
                    } catch (Exception) {
                    }
                }
            }
        }
        return total;
    }


    public Version PluginManagerVersion {
        get {
            return new Version(1, 7);
        }
    }

    public DateTime DateTimeMinLimit {
        get {
            return new DateTime(2009, 5, 23);
        }
    }

    public DateTime DateTimeMaxLimit {
        get {
            return new DateTime(2100, 1, 1);
        }
    }

    /// <summary>
    /// Accepts a server certificate only when the platform reports no SSL policy errors.
    /// </summary>
    public bool VerifyCertificate(X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors) {
        return sslPolicyErrors == SslPolicyErrors.None;
    }

    public void ApplyEnterpriseSettings(EnterpriseConfig enterpriseConfig) {
    }
    #endregion
}
}
