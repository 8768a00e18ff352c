/*
 * Describes one named database object: its type, owning database and path, plus an open set of
 * attributes stored by string key. Attribute values can be any object, and keys lists what has
 * been set.
 */
using System.Collections.Generic;

namespace MSSQLExpressPlugin
{
    class DatabaseEntry
    {
        private Dictionary<string, object> attr = new Dictionary<string, object>();
        public string name;
        public string database;
        public DatabaseCapabilities entrytype;
        public string[] path;
        public DatabaseEntry(string name, DatabaseCapabilities entrytype, string database, string[] path)
        {
            this.path = path;
            this.database = database;
            this.name = name;
            this.entrytype = entrytype;
        }

        public object this[string key]
        {
            get
            {
                // A missing key returns null instead of throwing. The setter adds a new key or
                // overwrites an existing one.
                return attr.ContainsKey(key) ? attr[key] : null;
            }
            set
            {
                attr[key] = value;
            }
        }
        public IEnumerable<string> keys
        {
            get
            {
                return attr.Keys;
            }
        }
    }
}
