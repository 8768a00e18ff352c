// STAND-IN for ServerConnection of SQL Server Management Objects (SMO, Microsoft.SqlServer.ConnectionInfo),
// compiled into MSSQLExpressPlugin.dll. The NuGet package Microsoft.SqlServer.SqlManagementObjects
// builds but does not work under Mono (its ServerConnection calls Windows-only kernel32 entry points and
// its server enumeration is not implemented there), so only the members the SQL plug-in calls are written here.
using System.Data.SqlClient;

namespace Microsoft.SqlServer.Management.Common
{
    /// <summary>
    /// The sign-in of a Server: SQL authentication as ConnectAsUserName to ServerInstance
    /// ("host\instance" or "host,port").
    /// </summary>
    public class ServerConnection
    {
        public string ServerInstance { get; set; }
        public bool ConnectAsUser { get; set; }
        public string ConnectAsUserName { get; set; }
        public string ConnectAsUserPassword { get; set; }

        internal SqlConnection Open()
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
            builder.DataSource = ServerInstance;
            builder.UserID = ConnectAsUserName ?? "";
            builder.Password = ConnectAsUserPassword ?? "";
            builder.IntegratedSecurity = !ConnectAsUser;
            SqlConnection connection = new SqlConnection(builder.ConnectionString);
            connection.Open();
            return connection;
        }
    }
}
