/*
 * Fetches the child folders of a tree node for a given point in time through the plugin, and tags
 * their open and closed icon keys with the plugin's identifier. Execute stores a
 * GetRemoteFoldersOrderResult holding either the folder list or the caught exception, and
 * GetResult returns it.
 */
using System;
using System.Collections.Generic;
using Welmelio.Common.Presentation;

namespace Welmelio.Workers.Orders {
    internal class GetRemoteFoldersOrder : BaseOrder {

        private GetRemoteFoldersOrderResult result;

        private DateTime time;

        private TreeNodeDescriptor parent;

        public GetRemoteFoldersOrder(Guid handlerGuid, DateTime time, TreeNodeDescriptor parent, object ctx) : base(handlerGuid, ctx) {
            this.time = time;
            this.parent = parent;
        }

        #region IOrder Members

        public override void Execute() {
            if (Plugin != null) {
                try {
                    List<TreeNodeDescriptor> folders = Plugin.GetRemoteFolders(time, parent);

                    // A null list from the plugin skips the tagging and is passed on as null in
                    // the result.
                    if (folders != null) {
                        foreach (TreeNodeDescriptor folder in folders) {
                            if (folder.OpenIconKey != null) {
                                folder.OpenIconKey = folder.OpenIconKey + "_" + Plugin.Identifier.ToString();
                            }

                            // Each key is handled on its own, so a folder may have one key
                            // suffixed while the other stays null.
                            if (folder.ClosedIconKey != null) {
                                folder.ClosedIconKey = folder.ClosedIconKey + "_" + Plugin.Identifier.ToString();
                            }
                        }
                    }

                    result = new GetRemoteFoldersOrderResult(null);
                    result.Folders = folders;
                } catch (Exception ex) {
                    result = new GetRemoteFoldersOrderResult(ex);
                }
            }
        }

        /// <summary>
        /// Null until Execute has run with a plugin present.
        /// </summary>
        public override BaseOrderResult GetResult() {
            return result;
        }
        
        #endregion
    }

    internal class GetRemoteFoldersOrderResult : BaseOrderResult {

        public List<TreeNodeDescriptor> Folders;

        public GetRemoteFoldersOrderResult(Exception exception)
            : base(exception) {
        }
    }
}
