/*
 * Connects to a SQL Server instance with a SQL login, lists its databases and their tables, views,
 * procedures and functions, scripts their definitions, and runs backups to and restores from disk
 * files. The constructor parses a '$'-separated info string whose fifth part is an encrypted
 * password, and getReconstructInfo writes the same form back. Queries share one lazily opened
 * SqlConnection created by getConnection under a static lock that all instances share. The
 * StateChange handler and the process-exit handler close that connection and set the field to
 * null, so the next query opens a fresh one. Table scripts come from SMO over a separate
 * connection built from the same credentials.
 */
using System;
using System.Collections.Generic;
using Welmelio.Common;
using Welmelio.Common.LogSystem;
using Welmelio.Common.Settings;
using System.Data.SqlClient;
using System.Data;
using Welmelio.Common.Security;

namespace MSSQLExpressPlugin
{
    /// <summary>
    /// Holds the host, instance and credentials, plus a cached SqlConnection that stays null until
    /// the first query needs it.
    /// </summary>
    class MSSQLConnector : DatabaseConnector, IDisposable
    {
        private string username;
        private string password;
        private string instance;
        private string hostname;
        private SqlConnection connection;
        /// <summary>
        /// Static, so every MSSQLConnector instance locks on this one object, although each
        /// instance keeps its own connection field.
        /// </summary>
        private static readonly object syncObj = new object();

        public MSSQLConnector() { }

        /// <summary>
        /// Expects at least five '$'-separated parts: type tag, host, instance, user and encrypted
        /// password. For example "MSSQL$srv$SQLEXPRESS$sa$" followed by cipher text gives hostname
        /// srv and instance SQLEXPRESS. Fewer parts throw IndexOutOfRangeException at the indexing
        /// below, and a null string throws NullReferenceException.
        /// </summary>
        public MSSQLConnector(string connectioninfo)
        {
            string[] info = connectioninfo.Split('$');
            // The tag must be exactly MSSQL; the comparison is case-sensitive.
            if (info[0] != "MSSQL") throw new ArgumentException("Felaktig databastyp");

            hostname = info[1];
            instance = info[2];
            username = info[3];
            // An empty fifth part yields an empty password without calling the decryptor.
            password = info[4].Length < 1 ? "" : StringCryptoHelper.DecryptString(SettingsManager.Crypto, info[4]);
        }

        /// <summary>
        /// Runs under the shared lock. It detaches the StateChange handler before Close, so closing
        /// does not also run connection_StateChange.
        /// </summary>
        public void Dispose()
        {
            lock (syncObj)
            {
                if (this.connection != null)
                {
                    Log.Instance.WriteLine(LogLevel.INFO, "Closing database connection to " + getDisplayName());
                    this.connection.StateChange -= connection_StateChange;
                    this.connection.Close();
                    this.connection.Dispose();
                }
            }
        }


        /// <summary>
        /// Returns the cached connection, or builds and opens one when the field is null.
        /// DataSource is host\instance, e.g. srv\SQLEXPRESS. Only SQL authentication is used, and
        /// the connect timeout is 20 seconds. A failed Open throws to the caller.
        /// </summary>
        private SqlConnection getConnection()
        {
            lock (syncObj)
            {
                if (this.connection == null)
                {
                    SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
                    builder.UserID = this.username ?? "";
                    builder.Password = this.password ?? "";
                    builder.DataSource = hostname + "\\" + this.instance;
                    builder.IntegratedSecurity = false;
                    builder.ConnectTimeout = 20;
                    // Kept only once open, so a failed first attempt is built again next time.
                    SqlConnection opened = new SqlConnection(builder.ConnectionString);
                    opened.Open();
                    this.connection = opened;

                    // Both handlers are added on each fresh open. Later ProcessExit runs find the
                    // field already null and skip their work.
                    this.connection.StateChange += connection_StateChange;
                    AppDomain.CurrentDomain.ProcessExit += CurrentDomain_ProcessExit;
                }
            }
            // Read outside the lock, so a state-change handler on another thread can clear the
            // field right after; the caller keeps the object it received.
            return this.connection;
        }

        /// <summary>
        /// Runs on every state transition, but only Closed or Broken trigger the teardown. The
        /// handler is detached before Close so the close it performs does not call back into it.
        /// </summary>
        private void connection_StateChange(object sender, StateChangeEventArgs e)
        {
            if (e.CurrentState == ConnectionState.Closed || e.CurrentState == ConnectionState.Broken)
            {
                lock (syncObj)
                {
                    // Exceptions from closing or disposing an already broken connection are
                    // discarded. The finally still clears the field, so the next getConnection
                    // builds a new connection.
                    try
                    {
                        if (this.connection != null)
                        {
                            Log.Instance.WriteLine(LogLevel.INFO, "Closing database connection to " + getDisplayName());
                            this.connection.StateChange -= connection_StateChange;
                            this.connection.Close();
                            this.connection.Dispose();
                        }
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        this.connection = null;
                    }
                }
            }
        }

        /// <summary>
        /// Produces the format the constructor parses, encrypting the password again on every call.
        /// </summary>
        public string getReconstructInfo()
        {
            return "MSSQL$" + hostname + "$" + instance + "$" + username + "$" + StringCryptoHelper.EncryptString(SettingsManager.Crypto, password);
        }

        /// <summary>
        /// The first four parts are compared as plain text. The password parts are decrypted before
        /// comparison, so two different cipher texts of the same password count as equal. Throws
        /// IndexOutOfRangeException if reconstructinfo has fewer than five parts.
        /// </summary>
        bool DatabaseConnector.CompareReconstructInfo(string reconstructinfo)
        {
            string[] current = getReconstructInfo().Split('$');
            string[] other = reconstructinfo.Split('$');

            for (int i = 0; i < 4; i++)
            {
                if (current[i] != other[i])
                {
                    return false;
                }
            }

            return StringCryptoHelper.DecryptString(SettingsManager.Crypto, current[4]) == StringCryptoHelper.DecryptString(SettingsManager.Crypto, other[4]);
        }

        /// <summary>
        /// Returns the name column of every row in master.sys.sysdatabases, system databases
        /// included. All columns of each row are also joined with ", " into one DEBUG log line.
        /// </summary>
        public List<string> listDatabases()
        {
            List<string> result = new List<string>();

            SqlCommand cmd = new SqlCommand("select * from master.sys.sysdatabases;", getConnection());

            SqlDataReader reader = cmd.ExecuteReader();

            while (reader.Read())
            {
                string all = "";
                for (int i = 0 ; i < reader.FieldCount ; i++)
                {
                    all += ", " + reader[i];
                }
                Log.Instance.WriteLine(LogLevel.DEBUG, " -- " + all);
                result.Add(reader["name"].ToString());
            }
            reader.Close();

            return result;
        }

        /// <summary>
        /// These are the four single flags that listEntriesByType and backupDefinition handle.
        /// </summary>
        public DatabaseCapabilities getCapabilities()
        {
            return DatabaseCapabilities.TABLES | DatabaseCapabilities.PROCEDURES | DatabaseCapabilities.VIEWS | DatabaseCapabilities.FUNCTIONS;
        }

        /// <summary>
        /// Chooses an INFORMATION_SCHEMA query by kind and turns each row into a DatabaseEntry
        /// named schema.name, e.g. dbo.Orders. Its path {schema, name} is what backupDefinition and
        /// getTableDefinition later read. Only a single flag matches a case; a combined value such
        /// as TABLES|VIEWS falls to default and returns an empty list without querying.
        /// </summary>
        public IEnumerable<DatabaseEntry> listEntriesByType(string database, DatabaseCapabilities databaseCapabilities)
        {
            List<DatabaseEntry> result = new List<DatabaseEntry>();

            string sqlStatement, schemaname, entryname;
            // Doubling ] keeps the name inside the brackets, e.g. a]b is written [a]]b]. A null
            // database becomes an empty name.
            string quotedDatabase = (database ?? "").Replace("]", "]]");

            switch (databaseCapabilities)
            {
                case DatabaseCapabilities.TABLES:
                    // The BASE TABLE filter keeps views out, because INFORMATION_SCHEMA.TABLES
                    // lists views too.
                    sqlStatement = "SELECT * FROM [" + quotedDatabase + "].[INFORMATION_SCHEMA].[TABLES] WHERE TABLE_TYPE='BASE TABLE';";
                    schemaname = "TABLE_SCHEMA";
                    entryname = "TABLE_NAME";
                    break;
                case DatabaseCapabilities.VIEWS:
                    sqlStatement = "SELECT * FROM [" + quotedDatabase + "].[INFORMATION_SCHEMA].[VIEWS];";
                    schemaname = "TABLE_SCHEMA";
                    entryname = "TABLE_NAME";
                    break;
                case DatabaseCapabilities.PROCEDURES:
                    sqlStatement = "SELECT * FROM [" + quotedDatabase + "].[INFORMATION_SCHEMA].[ROUTINES] WHERE ROUTINE_TYPE='PROCEDURE';";
                    schemaname = "ROUTINE_SCHEMA";
                    entryname = "ROUTINE_NAME";
                    break;
                case DatabaseCapabilities.FUNCTIONS:
                    sqlStatement = "SELECT * FROM [" + quotedDatabase + "].[INFORMATION_SCHEMA].[ROUTINES] WHERE ROUTINE_TYPE='FUNCTION';";
                    schemaname = "ROUTINE_SCHEMA";
                    entryname = "ROUTINE_NAME";
                    break;
                default:
                    return result;
            }

            SqlCommand cmd = new SqlCommand(sqlStatement, getConnection());

            SqlDataReader reader = cmd.ExecuteReader();

            while (reader.Read())
            {
                // The display name concatenates the raw values, while the path array holds them as
                // strings for later lookups.
                DatabaseEntry entry = new DatabaseEntry(reader[schemaname] + "." + reader[entryname], databaseCapabilities, database, new string[] { reader[schemaname].ToString(), reader[entryname].ToString() });

                for (int i = 0 ; i < reader.FieldCount ; i++)
                {
                    // Every column is copied into the entry, for the list view.
                    entry[reader.GetName(i)] = reader[i].ToString();
                }

                result.Add(entry);
            }
            reader.Close();

            return result;
        }

        /// <summary>
        /// Closes the connection at process end, under the same lock as getConnection. It also sets
        /// the field to null, so a repeated call does nothing.
        /// </summary>
        private void CurrentDomain_ProcessExit(object sender, EventArgs e)
        {
            lock (syncObj)
            {
                if (this.connection != null)
                {
                    Log.Instance.WriteLine(LogLevel.INFO, "Closing database connection to " + getDisplayName());
                    this.connection.StateChange -= connection_StateChange;
                    this.connection.Close();
                    this.connection.Dispose();
                    this.connection = null;
                }
            }
        }

        /// <summary>
        /// Table entries are scripted through SMO, while views, procedures and functions are read
        /// from sys.sql_modules. Any other entry type returns null.
        /// </summary>
        public string backupDefinition(DatabaseEntry entry)
        {
            string result = null;
            switch (entry.entrytype)
            {
                case DatabaseCapabilities.TABLES:
                    result = this.getTableDefinition(entry);
                    break;
                case DatabaseCapabilities.PROCEDURES:
                case DatabaseCapabilities.FUNCTIONS:
                case DatabaseCapabilities.VIEWS:
                    // ROUTINE_DEFINITION and VIEW_DEFINITION hold only the first 4000 characters;
                    // sys.sql_modules holds the whole source.
                    string quotedDatabase = "[" + (entry.database ?? "").Replace("]", "]]") + "]";
                    SqlCommand cmd = new SqlCommand("SELECT definition FROM " + quotedDatabase + ".sys.sql_modules WHERE object_id=OBJECT_ID(@name);", getConnection());
                    // OBJECT_ID receives the full bracketed three-part name, e.g.
                    // [Sales].[dbo].[Get]]Total] for procedure Get]Total in database Sales. If no
                    // row matches, ExecuteScalar returns null, which Convert.ToString turns into
                    // an empty string.
                    cmd.Parameters.AddWithValue("@name", quotedDatabase + ".[" + entry.path[0].Replace("]", "]]") + "].[" + entry.path[1].Replace("]", "]]") + "]");
                    result = Convert.ToString(cmd.ExecuteScalar());
                    break;
            }
            return result;
        }

        /// <summary>
        /// Opens a separate SMO connection with the stored user name and password and scripts one
        /// table, looked up by name path[1] and schema path[0]. Dependencies are included and data
        /// is left out. Each statement is given a trailing ';', and statements are joined by
        /// newlines. Any exception, such as an unknown database, returns null.
        /// </summary>
        private string getTableDefinition(DatabaseEntry entry)
        {
            string def = "";
            try
            {
                Microsoft.SqlServer.Management.Common.ServerConnection serverconn = new Microsoft.SqlServer.Management.Common.ServerConnection();
                serverconn.ConnectAsUserName = this.username;
                serverconn.ConnectAsUserPassword = this.password;
                serverconn.ServerInstance = this.hostname + "\\" + this.instance;
                serverconn.ConnectAsUser = true;

                Microsoft.SqlServer.Management.Smo.Server server = new Microsoft.SqlServer.Management.Smo.Server(serverconn);
                Log.Instance.WriteLine(LogLevel.INFO, server.Credentials.ToString());
                Microsoft.SqlServer.Management.Smo.Database database = server.Databases[entry.database];
                Microsoft.SqlServer.Management.Smo.ScriptingOptions options = new Microsoft.SqlServer.Management.Smo.ScriptingOptions();
                options.ScriptData = false;
                options.WithDependencies = true;
                Microsoft.SqlServer.Management.Smo.Transfer transfer = new Microsoft.SqlServer.Management.Smo.Transfer(database);
                transfer.CopyAllTables = false;
                transfer.CopyAllObjects = false;

                transfer.ObjectList.Clear();
                transfer.ObjectList.Add(database.Tables[entry.path[1], entry.path[0]]);

                transfer.Options = options;

                // the magic function:
                System.Collections.Specialized.StringCollection statements = transfer.ScriptTransfer();

                // this prints the definition of the table
                foreach (string s in statements)
                {
                    Log.Instance.WriteLine(LogLevel.INFO, "Definition for " + entry.name + ": " + s);

                    // Once the first statement is in, def holds at least that text plus ';', so
                    // each following statement starts on a new line. A first statement shorter
                    // than two characters would leave the second on the same line.
                    if (def.Length > 2)
                    {
                        def += "\n";
                    }
                    def += s + ";";
                }
            }
            catch (Exception)
            {
                return null;
            }
            return def;
        }

        public bool backupContent(string filename, DatabaseEntry entry)
        {
            return false;
        }

        /// <summary>
        /// Returns host\instance without the "MSSQL@" prefix that getDisplayName adds.
        /// </summary>
        public string getUniqueID()
        {
            return hostname + "\\" + instance;
        }

        public string getDisplayName()
        {
            return "MSSQL@" + hostname + "\\" + instance;
        }

        private bool isValidFileName(string filename)
        {
            // Blocks * ? " < > |; the path separators \ and / pass, as the file is a full path.
            System.Text.RegularExpressions.Regex containsABadCharacter = new System.Text.RegularExpressions.Regex("[*?\"<>|]");
            if (containsABadCharacter.IsMatch(filename))
                return false;
            else
                return true;
        }

        /// <summary>
        /// Rejects names containing wildcard or redirect characters, then runs BACKUP DATABASE with
        /// the path passed as a parameter. SQL Server itself opens that path, so it must be valid
        /// on the server's machine. SQL errors throw. Otherwise the method returns true with an
        /// empty error.
        /// </summary>
        public bool backupDatabase(string filename, string database, out string error)
        {
            if (!isValidFileName(filename))
            {
                throw new FormatException("Filnamnet (" + filename + ") innehåller icke godkända tecken");
            }

            string sqlstmt = "BACKUP DATABASE [" + (database ?? "").Replace("]", "]]") + "] TO DISK=@tmpfile;";

            SqlCommand cmd = new SqlCommand(sqlstmt, this.getConnection());
            cmd.Parameters.AddWithValue("@tmpfile", filename);
            // Timeout in seconds, i.e. one hour, for large databases.
            cmd.CommandTimeout = 3600;
            cmd.ExecuteNonQuery();
            error = "";
            return true;
        }

        /// <summary>
        /// getConnection already opens any new connection, so the extra Open only applies to a
        /// cached one whose state is no longer Open. Any exception, including a failed first open,
        /// is logged at FATAL and gives false.
        /// </summary>
        public bool CheckDBConnection()
        {
            bool result = false;
            try
            {
                SqlConnection connection = getConnection();
                if (connection.State != ConnectionState.Open)
                {
                    connection.Open();
                }
                result = true;
            }
            catch (Exception e)
            {
                result = false;
                Log.Instance.WriteLine(LogLevel.FATAL, " MSSQLExpressPlugin.MSSQLConnector|CheckDBConnection|Exception: " + e.Message);
            }
            return result;
        }

        /// <summary>
        /// Reads the backup's file list and keeps the logical and physical names of the data (D)
        /// and log (L) files. It then restores under the given database name, moving each file to
        /// its original folder renamed after that database. For example, C:\Data\Old.mdf restored
        /// as New becomes C:\Data\New.mdf. If there are several files of one kind, the last row
        /// wins. Any failure is logged and returns false.
        /// </summary>
        public bool restoreDatabase(string filename, string database)
        {
            string logFile = null, dataFile = null, logLogicalName = null, dataLogicalName = null;
            try
            {
                SqlCommand cmd = new SqlCommand("RESTORE FILELISTONLY FROM DISK=@tmpfile;", getConnection());
                cmd.Parameters.AddWithValue("@tmpfile", filename);
                cmd.CommandTimeout = 3600;
                SqlDataReader reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    // The Type column is lowercased and trimmed, so "D" and "d " both match.
                    if (reader["Type"].ToString().ToLower().Trim() == "d")
                    {
                        dataLogicalName = reader["LogicalName"].ToString();
                        dataFile = reader["PhysicalName"].ToString();
                    }
                    else if (reader["Type"].ToString().ToLower().Trim() == "l")
                    {
                        logLogicalName = reader["LogicalName"].ToString();
                        logFile = reader["PhysicalName"].ToString();
                    }
                }
                reader.Close();
                if (dataFile != null)
                {
                    // When there is no backslash, LastIndexOf returns -1 and Substring(0, 0) is
                    // empty, leaving just the new file name.
                    dataFile = dataFile.Substring(0, dataFile.LastIndexOf("\\") + 1) + database + ".mdf";
                    if (logFile != null)
                        logFile = logFile.Substring(0, logFile.LastIndexOf("\\") + 1) + database + ".ldf";

                    // The target name is passed as a parameter, so it needs no bracket quoting,
                    // unlike the other statements in this class.
                    cmd = new SqlCommand("RESTORE DATABASE @todb FROM DISK=@tmpfile WITH MOVE @dbname TO @dbfile, MOVE @logname TO @logfile", getConnection());
                    cmd.CommandTimeout = 3600;
                    cmd.Parameters.AddWithValue("@todb", database);
                    cmd.Parameters.AddWithValue("@tmpfile", filename);
                    cmd.Parameters.AddWithValue("@dbname", dataLogicalName);
                    cmd.Parameters.AddWithValue("@dbfile", dataFile);
                }
                cmd.Parameters.AddWithValue("@logname", logLogicalName);
                cmd.Parameters.AddWithValue("@logfile", logFile);

                // A reader is used so that any rows the restore returns are written to the DEBUG
                // log.
                reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    string all = "";
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        all += ", " + reader[i];
                    }
                    Log.Instance.WriteLine(LogLevel.DEBUG, " -- " + all);
                }
                reader.Close();

                Log.Instance.WriteLine(LogLevel.NOTICE, "Databasbackup återställd till databas '" + database + "'");

                return true;
            }
            catch (Exception ex)
            {
                Log.Instance.WriteLine(LogLevel.ERROR, "Databasbackup för databas '" + database + "' misslyckades.");
                Log.Instance.WriteLine(LogLevel.ERROR, "Orsak: " + ex.Message);
                Log.Instance.WriteLine(LogLevel.NOTICE, "Om orsaken ovan innehåller ett meddelande i stil med \"Cannot open backup device\" betyder det antagligen att din MS SQL Server inte har läsrättigheter i katalogen som temp-filen sparats i.");
                return false;
            }
        }

        public override string ToString()
        {
            return getDisplayName();
        }

        public string getHostname()
        {
            return hostname;
        }

        public string getUsername()
        {
            return username;
        }

        /// <summary>
        /// "Connector" here means the SQL Server instance name.
        /// </summary>
        public string getConnector()
        {
            return instance;
        }

        public string getPassword()
        {
            return password;
        }

        public void setHostname(string value)
        {
            hostname = value;
        }

        public void setUsername(string value)
        {
            username = value;
        }

        public void setPassword(string value)
        {
            password = value;
        }

        public void setConnector(string value)
        {
            instance = value;
        }

        /// <summary>
        /// Estimates backup size as 1.5 times the allocated size of the data files. Log files are
        /// excluded by type_desc='ROWS'. Rows whose size fails to parse are logged and skipped.
        /// </summary>
        public long GetBackupSize(string dbname)
        {
            long total = 0;

            // size is in 8 KB pages, so 1,000 pages becomes 8,192,000 bytes; bigint, since int
            // overflows from 2 GB.
            string sql = "SELECT (CAST(size AS bigint)*8*1024) as size FROM [" + (dbname ?? "").Replace("]", "]]") + "].sys.database_files WHERE type_desc='ROWS'";

            SqlCommand cmd = new SqlCommand(sql, getConnection());

            SqlDataReader reader = cmd.ExecuteReader();

            while (reader.Read())
            {
                try
                {
                    total += long.Parse(reader["size"].ToString());
                }
                catch (Exception e)
                {
                    Log.Instance.WriteLine(LogLevel.WARNING, "Kunde inte hämta storlek från " + dbname + ".", e);
                }
            }
            reader.Close();

            // For one data file of 1,000 pages, total is 8,192,000 bytes and the result is
            // 12,288,000; the cast truncates any fraction.
            return (long)(total * 1.5);
        }
    }
}
