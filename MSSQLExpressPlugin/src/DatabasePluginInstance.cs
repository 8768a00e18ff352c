using System;
using System.Collections.Generic;
using Welmelio.Common.LogSystem;
using Welmelio.Common.Communication;
using Welmelio.Common.Security;
using Welmelio.Common.IO;
using Welmelio.Common.Settings;
using Welmelio.Common.PluginSystem;
using Welmelio.Common.Report;

namespace MSSQLExpressPlugin {
class DatabasePluginInstance {
    public DatabaseConnector connector;
    private DatabasePluginBase dbpb;

    public DatabasePluginInstance(DatabasePluginBase dbpb, DatabaseConnector connector) {
        this.connector = connector;
        this.dbpb = dbpb;
    }

    /// <summary>
    /// Removes every copy of the UID first so the list never holds duplicates, then adds it once if
    /// selected.
    /// </summary>
    public void setBackupDataBase(string dbname, bool backup) {
        // Remove if already there
        while (dbpb.getSettings().getList("FullDatabaseBackup").Remove(Utils.serverAndDatabaseUID(connector, dbname))) {
        }

        // Add if we are to backup entire database and not only the log
        if (backup)
            dbpb.getSettings().getList("FullDatabaseBackup").Add(Utils.serverAndDatabaseUID(connector, dbname));
    }
    /// <summary>
    /// A database is backed up only when its server-and-database UID is in FullDatabaseBackup.
    /// </summary>
    public bool getBackupDataBase(string dbname) {
        // Check if the database requires a full backup
        bool fullbackup = dbpb.getSettings().getList("FullDatabaseBackup").Contains(Utils.serverAndDatabaseUID(connector, dbname));
        return fullbackup;
    }
}
}
