/*
 * Asks the plugin to restore a list of folders as of a given time. The plugin's success flag or
 * the caught exception is stored in a RestoreFolderOrderResult, which GetResult returns.
 */
using System;
using System.Collections.Generic;
using Welmelio.Common.Presentation;

namespace Welmelio.Workers.Orders {
    internal class RestoreFolderOrder : BaseOrder {

        private RestoreFolderOrderResult result;

        private DateTime time;

        private List<TreeNodeDescriptor> folders;

        public RestoreFolderOrder(Guid handlerGuid, DateTime time, List<TreeNodeDescriptor> folders, object ctx) : base(handlerGuid, ctx) {
            this.time = time;
            this.folders = folders;
        }

        #region IOrder Members
        
        public override void Execute() {
            if (Plugin != null) {
                try {
                    // The folder list is passed on as given; this order neither checks nor alters
                    // it.
                    bool success = Plugin.RestoreFolders(time, folders);
                    result = new RestoreFolderOrderResult(null);
                    result.Success = success;
                } catch (Exception ex) {
                    // Success remains false in this case, so only the exception distinguishes a
                    // thrown failure from a plain false return.
                    result = new RestoreFolderOrderResult(ex);
                }
            }
        }

        public override BaseOrderResult GetResult() {
            return result;
        }
        
        #endregion
    }

    internal class RestoreFolderOrderResult : BaseOrderResult {
        public bool Success;

        public RestoreFolderOrderResult(Exception exception)
            : base(exception) {
        }
    }
}
