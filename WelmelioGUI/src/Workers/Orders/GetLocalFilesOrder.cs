/*
 * Fetches the files under a parent node from the plugin and tags each file's icon key with the
 * plugin identifier; the worker runs Execute and then reads GetResult.
 */
using System;
using System.Collections.Generic;

using Welmelio.Common.Presentation;


namespace Welmelio.Workers.Orders
{
    internal class GetLocalFilesOrder : BaseOrder
    {
        private TreeNodeDescriptor parent;
        private GetLocalFilesOrderResult result;

        public GetLocalFilesOrder(Guid handlerGuid, TreeNodeDescriptor parent, object ctx) : base(handlerGuid, ctx)
        {
            this.parent = parent;
        }

        /// <summary>
        /// With no plugin the result stays null. A plugin exception is stored in the result instead
        /// of being thrown, with Files left null.
        /// </summary>
        public override void Execute()
        {
            if (this.Plugin != null)
            {
                try
                {
                    List<ListViewItemDescriptor> files = this.Plugin.GetLocalFiles(this.parent);

                    if (files != null)
                    {
                        foreach (ListViewItemDescriptor file in files)
                        {
                            // Appends "_" plus the plugin identifier in place on the plugin's own
                            // descriptors, so equal keys from different plugins become distinct.
                            // For example, key "doc" with identifier 7 becomes "doc_7". Null keys
                            // and a null list pass through unchanged.
                            if (file.IconKey != null)
                            {
                                file.IconKey += "_" + this.Plugin.Identifier.ToString();
                            }
                        }
                    }

                    this.result = new GetLocalFilesOrderResult(null);
                    this.result.Files = files;
                }
                catch (Exception e)
                {
                    this.result = new GetLocalFilesOrderResult(e);
                }
            }
        }

        public override BaseOrderResult GetResult()
        {
            return this.result;
        }
    }

    internal class GetLocalFilesOrderResult : BaseOrderResult
    {
        public List<ListViewItemDescriptor> Files;

        public GetLocalFilesOrderResult(Exception exception) : base(exception)
        { }
    }

}
