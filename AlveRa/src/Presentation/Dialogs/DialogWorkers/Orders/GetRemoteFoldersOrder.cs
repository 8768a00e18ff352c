/*
 * Fetches the child folders of a remote tree node from the plugin as of a given time, and stores
 * them with any exception for GetResult.
 */
using System;
using System.Collections.Generic;

using Welmelio.Common.PluginSystem;
using Welmelio.Common.Presentation;

namespace AlveRa.Presentation.Dialogs.DialogWorkers.Orders
{
	class GetRemoteFoldersOrder : BaseOrder
	{
		GetRemoteFoldersOrderResult result;

		DateTime time;
		TreeNodeDescriptor parent;

		public GetRemoteFoldersOrder(Guid handlerGuid, DateTime time, TreeNodeDescriptor parent, object ctx) : base(handlerGuid, ctx)
		{
			this.time = time;
			this.parent = parent;
		}

		public override void Execute()
		{
			// Without a plugin nothing runs, and result stays null, which GetResult then returns.
			if (Plugin != null)
			{
				try
				{
					List<TreeNodeDescriptor> childList = Plugin.GetRemoteFolders(time, parent);
					if (childList != null)
					{
						foreach (TreeNodeDescriptor child in childList)
						{
							if (child.OpenIconKey != null)
							{
								// Appending an underscore and the plugin identifier makes the icon
								// keys distinct per plugin.
								child.OpenIconKey = child.OpenIconKey + "_" + Plugin.Identifier.ToString();
							}
							if (child.ClosedIconKey != null)
							{
								child.ClosedIconKey = child.ClosedIconKey + "_" + Plugin.Identifier.ToString();
							}
						}
					}

					this.result = new GetRemoteFoldersOrderResult(null);
					this.result.Folders = childList;
				}
				catch (Exception e)
				{
					result = new GetRemoteFoldersOrderResult(e);
				}
			}
		}

		public override BaseOrderResult GetResult()
		{
			return result;
		}
	}
}
