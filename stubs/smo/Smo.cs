// STAND-IN for the members of SQL Server Management Objects (SMO, Microsoft.SqlServer.Smo) that the
// SQL plug-in calls, compiled into MSSQLExpressPlugin.dll; see ConnectionInfo.cs beside it for why the NuGet
// package is not used. EnumAvailableSqlServers asks the SQL Browser service (SSRP, UDP 1434) as the
// real one does; Transfer scripts a table's CREATE TABLE from INFORMATION_SCHEMA.COLUMNS.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Data.SqlClient;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.SqlServer.Management.Common;

namespace Microsoft.SqlServer.Management.Smo
{
    public static class SmoApplication
    {
        /// <summary>
        /// One row (Name, Server, Instance, IsClustered, Version, IsLocal) per instance that answers
        /// the SQL Browser broadcast on the network or on this machine within two seconds.
        /// </summary>
        public static DataTable EnumAvailableSqlServers()
        {
            DataTable table = new DataTable("SqlServers");
            table.Columns.Add("Name", typeof(string));
            table.Columns.Add("Server", typeof(string));
            table.Columns.Add("Instance", typeof(string));
            table.Columns.Add("IsClustered", typeof(bool));
            table.Columns.Add("Version", typeof(string));
            table.Columns.Add("IsLocal", typeof(bool));
            using (UdpClient udp = new UdpClient())
            {
                udp.EnableBroadcast = true;
                udp.Client.ReceiveTimeout = 2000;
                byte[] request = new byte[] { 0x02 }; // CLNT_BCAST_EX
                udp.Send(request, 1, new IPEndPoint(IPAddress.Loopback, 1434));
                try
                {
                    udp.Send(request, 1, new IPEndPoint(IPAddress.Broadcast, 1434));
                }
                catch (SocketException)
                {
                    // No route to the network: the instances on this machine are still listed.
                }
                DateTime until = DateTime.Now.AddSeconds(2);
                while (DateTime.Now < until)
                {
                    IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    byte[] reply;
                    try
                    {
                        reply = udp.Receive(ref from);
                    }
                    catch (SocketException)
                    {
                        break;
                    }
                    if (reply.Length < 3 || reply[0] != 0x05)
                        continue;
                    string text = Encoding.Default.GetString(reply, 3, Math.Min(reply.Length - 3, reply[1] | reply[2] << 8));
                    foreach (string instance in text.Split(new string[] { ";;" }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        string[] parts = instance.Split(';');
                        for (int i = 0; i + 1 < parts.Length; i += 2)
                            values[parts[i]] = parts[i + 1];
                        if (!values.ContainsKey("ServerName"))
                            continue;
                        string server = values["ServerName"];
                        string name = values.ContainsKey("InstanceName") ? values["InstanceName"] : "";
                        string full = name.Length > 0 && name != "MSSQLSERVER" ? server + "\\" + name : server;
                        if (table.Select("Name = '" + full.Replace("'", "''") + "'").Length > 0)
                            continue;
                        table.Rows.Add(full, server, name, values.ContainsKey("IsClustered") && values["IsClustered"] == "Yes",
                                       values.ContainsKey("Version") ? values["Version"] : "",
                                       string.Equals(server, Environment.MachineName, StringComparison.OrdinalIgnoreCase));
                    }
                }
            }
            return table;
        }
    }

    public class Server
    {
        internal readonly ServerConnection ConnectionContext;

        public Server(ServerConnection serverConnection)
        {
            ConnectionContext = serverConnection;
        }

        /// <summary>
        /// Names of the credentials defined on the server.
        /// </summary>
        public StringCollection Credentials
        {
            // Real SMO gives a CredentialCollection of Credential objects here; this stub gives
            // only the names, queried anew from sys.credentials on every get.
            get
            {
                StringCollection names = new StringCollection();
                foreach (object[] row in Query("SELECT name FROM sys.credentials", null))
                    names.Add(row[0].ToString());
                return names;
            }
        }

        public DatabaseCollection Databases
        {
            get { return new DatabaseCollection(this); }
        }

        internal List<object[]> Query(string sql, Dictionary<string, object> parameters)
        {
            List<object[]> rows = new List<object[]>();
            using (SqlConnection connection = ConnectionContext.Open())
            using (SqlCommand cmd = new SqlCommand(sql, connection))
            {
                if (parameters != null)
                    foreach (KeyValuePair<string, object> p in parameters)
                        cmd.Parameters.AddWithValue(p.Key, p.Value);
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        object[] row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row);
                    }
                }
            }
            return rows;
        }
    }

    public class DatabaseCollection
    {
        private readonly Server server;

        internal DatabaseCollection(Server server)
        {
            this.server = server;
        }

        public Database this[string name]
        {
            // Builds a Database for any name without asking the server, where SMO's indexer gives
            // null for a database that does not exist.
            get { return new Database(server, name); }
        }
    }

    public class Database
    {
        internal readonly Server Parent;
        public string Name { get; private set; }

        internal Database(Server parent, string name)
        {
            Parent = parent;
            Name = name;
        }

        public TableCollection Tables
        {
            get { return new TableCollection(this); }
        }
    }

    public class TableCollection
    {
        private readonly Database database;

        internal TableCollection(Database database)
        {
            this.database = database;
        }

        public Table this[string name, string schema]
        {
            // This is never null either: a Table is made for any name and schema, where SMO gives
            // null for a table it cannot find.
            get { return new Table(database, name, schema); }
        }
    }

    public class Table
    {
        internal readonly Database Parent;
        public string Name { get; private set; }
        public string Schema { get; private set; }

        internal Table(Database parent, string name, string schema)
        {
            Parent = parent;
            Name = name;
            Schema = schema;
        }
    }

    public class ScriptingOptions
    {
        public bool ScriptData { get; set; }
        public bool WithDependencies { get; set; }
    }

    public class Transfer
    {
        private readonly Database database;
        public bool CopyAllTables { get; set; }
        public bool CopyAllObjects { get; set; }
        public System.Collections.ArrayList ObjectList { get; private set; }
        public ScriptingOptions Options { get; set; }

        public Transfer(Database database)
        {
            this.database = database;
            ObjectList = new System.Collections.ArrayList();
            Options = new ScriptingOptions();
        }

        /// <summary>
        /// One CREATE TABLE statement for each table in ObjectList.
        /// </summary>
        public StringCollection ScriptTransfer()
        {
            // Unlike SMO's Transfer, this never reads CopyAllTables, CopyAllObjects or Options
            // (ScriptData, WithDependencies) and skips every ObjectList entry that is not a Table.
            // It writes only column names, types, character lengths and nullability, so no
            // precision, scale, identity, keys, constraints or data reach the script.
            StringCollection script = new StringCollection();
            foreach (object o in ObjectList)
            {
                Table table = o as Table;
                if (table == null)
                    continue;
                Dictionary<string, object> parameters = new Dictionary<string, object>();
                parameters["@schema"] = table.Schema;
                parameters["@table"] = table.Name;
                List<string> columns = new List<string>();
                foreach (object[] c in database.Parent.Query("SELECT COLUMN_NAME, DATA_TYPE, CHARACTER_MAXIMUM_LENGTH, IS_NULLABLE FROM ["
                        + database.Name.Replace("]", "]]") + "].INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA=@schema AND TABLE_NAME=@table ORDER BY ORDINAL_POSITION", parameters))
                {
                    string type = "[" + c[1] + "]";
                    if (!(c[2] is DBNull))
                        type += "(" + (Convert.ToInt32(c[2]) < 0 ? "max" : c[2].ToString()) + ")";
                    columns.Add("[" + c[0] + "] " + type + (c[3].ToString() == "YES" ? " NULL" : " NOT NULL"));
                }
                script.Add("CREATE TABLE [" + table.Schema + "].[" + table.Name + "](" + string.Join(", ", columns.ToArray()) + ")");
            }
            return script;
        }
    }
}
