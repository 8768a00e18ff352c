/*
 * Deletes the plugin's remote root directory, found by the plugin GUID in B format, and does
 * nothing when that directory is not found.
 */
using System;
using Welmelio.Common.Communication;

namespace MSSQLExpressPlugin {
class DebugTest {
    public static void removeroot() {
        UInt64 dbroot;
        if (!CommHelper.getDirectoryId(out dbroot, null, DatabasePluginBase.guid.ToString("B"))) {
            return;
        }

        Communicator.DeleteEntry(dbroot);
    }
}
}
