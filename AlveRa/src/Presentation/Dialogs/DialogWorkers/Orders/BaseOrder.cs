/*
 * Base for work items run by ChooseFoldersDialogWorker. The constructor looks up the GUI plugin
 * for the handler GUID and keeps the caller's context for the completion event.
 */
using System;

using Welmelio.Common.Presentation;
using Welmelio.Common.PluginSystem;

namespace AlveRa.Presentation.Dialogs.DialogWorkers.Orders
{
	abstract class BaseOrder
	{
		public IGUIPlugin Plugin;
		public object Ctx;

		public BaseOrder(Guid handlerGuid, object ctx)
		{
			this.Plugin = PluginManager.GetGUIPlugin(handlerGuid);
			this.Ctx = ctx;
		}

		public abstract void Execute();

		public abstract BaseOrderResult GetResult();
	}
}
