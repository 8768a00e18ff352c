/*
 * Carries a connection instance, a database name and a tag between tree levels. The second
 * constructor keeps the instance and database of an existing wrapper and swaps only the tag.
 */
using Welmelio.Common.Presentation;

namespace MSSQLExpressPlugin
{
    class CustomDataWrapper
    {
        public CustomDataWrapper(DatabasePluginInstance instance, object tag, string database)
        {
            this.instance = instance;
            this.tag = tag;
            this.database = database;
        }

        public CustomDataWrapper(CustomDataWrapper cdw, object tag)
        {
            this.instance = cdw.instance;
            this.tag = tag;
            this.database = cdw.database;
        }

        public DatabasePluginInstance instance;
        public object tag;
        public string database;

    }
}
