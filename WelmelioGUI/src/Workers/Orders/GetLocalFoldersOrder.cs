/*
 * Fetches the child folders of a parent node from the plugin and tags both icon keys of each
 * folder with the plugin identifier. The worker calls Execute, then reads the folder list and any
 * exception through GetResult.
 */
using System;
using System.Collections.Generic;

using Welmelio.Common.Presentation;


namespace Welmelio.Workers.Orders
{
    internal class GetLocalFoldersOrderResult : BaseOrderResult
    {
        public List<TreeNodeDescriptor> Folders;

        public GetLocalFoldersOrderResult(Exception exception) : base(exception)
        { }
    }

    internal class GetLocalFoldersOrder : BaseOrder
    {
        private GetLocalFoldersOrderResult result;
        private TreeNodeDescriptor parent;

        public GetLocalFoldersOrder(Guid handlerGuid, TreeNodeDescriptor parent, object ctx) : base(handlerGuid, ctx)
        {
            this.parent = parent;
        }

        /// <summary>
        /// With no plugin the result stays null. Plugin exceptions are stored in the result, with
        /// Folders null, instead of being thrown.
        /// </summary>
        public override void Execute()
        {
            if (this.Plugin != null)
            {
                try
                {
                    List<TreeNodeDescriptor> folders = this.Plugin.GetLocalFolders(this.parent);

                    if (folders != null)
                    {
                        foreach (TreeNodeDescriptor folder in folders)
                        {
                            // The open and closed keys are each suffixed in place with "_" and the
                            // identifier. For identifier 7, "fo" and "fc" become "fo_7" and
                            // "fc_7"; a null key stays null.
                            if (folder.OpenIconKey != null)
                            {
                                folder.OpenIconKey += "_" + this.Plugin.Identifier.ToString();
                            }

                            if (folder.ClosedIconKey != null)
                            {
                                folder.ClosedIconKey += "_" + this.Plugin.Identifier.ToString();
                            }
                        }
                    }

                    this.result = new GetLocalFoldersOrderResult(null);
                    this.result.Folders = folders;
                }
                catch (Exception e)
                {
                    this.result = new GetLocalFoldersOrderResult(e);
                }
            }
        }

        public override BaseOrderResult GetResult()
        {
            return this.result;
        }
    }
}
