/*
 * Declares combinable capability flags and the contract a database backend implements: listing,
 * whole-database backup and restore, per-entry backup, and connection settings.
 */
using System;
using System.Collections.Generic;


namespace MSSQLExpressPlugin
{
	/// <summary>
	/// Each entry type is one bit, so capabilities combine with bitwise OR; for example TABLES |
	/// VIEWS is 5.
	/// </summary>
	[Flags]
	internal enum DatabaseCapabilities
	{
		TABLES = 1 << 0,
		PROCEDURES = 1 << 1,
		VIEWS = 1 << 2,
		FUNCTIONS = 1 << 3,
		
		/// <summary>
		/// Sets bits 12 and 15 (4096 + 32768 = 36864), sharing no bit with the entry types above.
		/// </summary>
		Test = (1 << 12) + (1 << 15),
	}

	interface DatabaseConnector : IDisposable
	{
        string getUniqueID();
		List<string> listDatabases();

		DatabaseCapabilities getCapabilities();
		IEnumerable<DatabaseEntry> listEntriesByType( string database, DatabaseCapabilities databaseCapabilities );

		bool restoreDatabase(string filename, string database);
        bool backupDatabase( string filename, string database, out string errorMessage );

		string backupDefinition(DatabaseEntry entry);
		bool backupContent(string filename, DatabaseEntry entry);
		string getHostname();
		string getUsername();
		string getPassword();

		string getConnector();
		void setHostname(string value);
		void setUsername(string value);
		void setPassword(string value);
		void setConnector(string value);
        string getReconstructInfo();
        string getDisplayName();
        long GetBackupSize(string dbname);
        bool CompareReconstructInfo( string reconstructinfo );
    }
}
