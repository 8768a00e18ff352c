/*
 * Asks the plugin to restore a list of files as they were at a given time. Execute stores a
 * RestoreFileOrderResult with either the plugin's success flag or the caught exception, and
 * GetResult returns it. Without a plugin, nothing is stored and GetResult yields null.
 */
using System;
using System.Collections.Generic;
using Welmelio.Common.Presentation;

namespace Welmelio.Workers.Orders {
    internal class RestoreFileOrder : BaseOrder {

        private RestoreFileOrderResult result;

        private DateTime time;

        private List<ListViewItemDescriptor> files;

        public RestoreFileOrder(Guid handlerGuid, DateTime time, List<ListViewItemDescriptor> files, object ctx) : base(handlerGuid, ctx) {
            this.time = time;
            this.files = files;
        }

        #region IOrder Members
        
        public override void Execute() {
            if (Plugin != null) {
                try {
                    bool success = Plugin.RestoreFiles(time, files);
                    result = new RestoreFileOrderResult(null);
                    result.Success = success;
                } catch (Exception ex) {
                    // Success stays at its default of false here, so the exception, not the flag,
                    // is what separates a thrown failure from a plugin that returned false.
                    result = new RestoreFileOrderResult(ex);
                }
            }
        }

        public override BaseOrderResult GetResult() {
            return result;
        }
        
        #endregion
    }

    internal class RestoreFileOrderResult : BaseOrderResult {
        public bool Success;

        public RestoreFileOrderResult(Exception exception)
            : base(exception) {
        }
    }
}
