/*
 * Builds and parses a server-and-database identifier of three space-separated parts: connector
 * type name, encoded display name and encoded database name. Parsing splits on spaces, so the
 * encoded parts must contain none.
 */
using System;
using Welmelio.Common.Security;

namespace MSSQLExpressPlugin
{
    class Utils
    {
        public static string serverAndDatabaseUID(DatabaseConnector conn, string database)
        {
            return conn.GetType().ToString() + " " + StringCryptoHelper.EncodeString(conn.getDisplayName()) + " " + StringCryptoHelper.EncodeString(database);
        }

        public static bool serverAndDatabaseUIDSameServer(string sdui1, string sdui2)
        {
            // Two identifiers name the same server when their display names and types match; the
            // database part is not compared.
            return serverAndDatabaseUIDToServerDN(sdui1) == serverAndDatabaseUIDToServerDN(sdui2) &&
                    serverAndDatabaseUIDToType(sdui1) == serverAndDatabaseUIDToType(sdui2);
        }

        public static Type serverAndDatabaseUIDToType(string sdui)
        {
            return Type.GetType(sdui.Split(' ')[0]);
        }

        public static string serverAndDatabaseUIDToServerDN(string sdui)
        {
            return StringCryptoHelper.DecodeString(sdui.Split(' ')[1]);
        }

        public static string serverAndDatabaseUIDToDatabase(string sdui)
        {
            return StringCryptoHelper.DecodeString(sdui.Split(' ')[2]);
        }
    }
}
