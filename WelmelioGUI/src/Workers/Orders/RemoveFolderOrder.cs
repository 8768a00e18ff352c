/*
 * Asks the plugin to remove one folder and records whether the plugin reported success, for
 * GetResult to hand back.
 */
using System;
using Welmelio.Common.Presentation;

namespace Welmelio.Workers.Orders {
    internal class RemoveFolderOrder : BaseOrder {

        private RemoveFolderOrderResult result;

        private TreeNodeDescriptor folder;

        public RemoveFolderOrder(Guid handlerGuid, TreeNodeDescriptor folder, object ctx)
            : base(handlerGuid, ctx) {
            this.folder = folder;
        }

        #region IOrder Members

        /// <summary>
        /// Whenever a result is built here its exception is null, so only the Success flag tells
        /// the caller how the removal went.
        /// </summary>
        public override void Execute() {
            if (Plugin != null) {
                bool success = Plugin.RemoveFolder(folder);
                result = new RemoveFolderOrderResult(null);
                result.Success = success;
            }
        }

        /// <summary>
        /// Returns null when no plugin was available when Execute ran.
        /// </summary>
        public override BaseOrderResult GetResult() {
            return result;
        }
        
        #endregion
    }

    internal class RemoveFolderOrderResult : BaseOrderResult {

        public bool Success;

        public RemoveFolderOrderResult(Exception exception)
            : base(exception) {
        }
    }
}
