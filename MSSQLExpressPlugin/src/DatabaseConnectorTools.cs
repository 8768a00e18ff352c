/*
 * Builds an MSSQLConnector from a connection string. An ArgumentException from the constructor
 * yields null, so callers must check the result.
 */
using System;

namespace MSSQLExpressPlugin
{
    class DatabaseConnectorTools
    {
        public static DatabaseConnector getConnector(string cinfo)
        {
            DatabaseConnector connector = null;
            try
            {
                connector = new MSSQLConnector(cinfo);
            }
            catch(ArgumentException){}
            return connector;
        }
    }
}
