/*
 * Fetches the remote file entries under a tree node for a given point in time through the plugin,
 * and tags each entry's icon key with the plugin's identifier. Execute fills the result field with
 * the list or with any caught exception, and GetResult hands it back afterwards.
 */
using System;
using System.Collections.Generic;
using Welmelio.Common.Presentation;

namespace Welmelio.Workers.Orders {
    internal class GetRemoteFilesOrder : BaseOrder {

        private GetRemoteFilesOrderResult result;

        private DateTime time;

        private TreeNodeDescriptor parent;

        public GetRemoteFilesOrder(Guid handlerGuid, DateTime time, TreeNodeDescriptor parent, object ctx) : base(handlerGuid, ctx) {
            this.time = time;
            this.parent = parent;
        }

        #region IOrder Members

        public override void Execute() {
            if (Plugin != null) {
                try {
                    List<ListViewItemDescriptor> files = Plugin.GetRemoteFiles(time, parent);

                    if (files != null) {
                        foreach (ListViewItemDescriptor file in files) {
                            // A key such as "doc" becomes "doc_" followed by the identifier text,
                            // so equal keys from plugins with different identifiers no longer
                            // match; entries without a key stay without one.
                            if (file.IconKey != null) {
                                file.IconKey = file.IconKey + "_" + Plugin.Identifier.ToString();
                            }
                        }
                    }

                    result = new GetRemoteFilesOrderResult(null);
                    result.Files = files;
                } catch (Exception ex) {
                    result = new GetRemoteFilesOrderResult(ex);
                }
            }
        }

        /// <summary>
        /// Null if Execute has not run, or ran with no plugin.
        /// </summary>
        public override BaseOrderResult GetResult() {
            return result;
        }
        
        #endregion
    }

    internal class GetRemoteFilesOrderResult : BaseOrderResult {

        public List<ListViewItemDescriptor> Files;

        public GetRemoteFilesOrderResult(Exception exception)
            : base(exception) {
        }
    }
}
