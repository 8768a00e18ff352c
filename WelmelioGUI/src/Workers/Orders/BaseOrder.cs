/*
 * Defines the unit of work the worker queues: each order resolves its plugin from a handler GUID
 * when built and keeps the caller's context. Its result reports failure through Exception, which
 * is null on success.
 */
using System;

using Welmelio.Common.LogSystem;
using Welmelio.Common.PluginSystem;

namespace Welmelio.Workers.Orders
{
    internal abstract class BaseOrder
    {
        public IGUIPlugin Plugin;
        public object Ctx;
        
        public abstract void Execute();
        public abstract BaseOrderResult GetResult();

        public BaseOrder(Guid handlerGuid, object ctx)
        {
            this.Plugin = PluginManager.GetGUIPlugin(handlerGuid);
            this.Ctx = ctx;
        }
    }

    internal class BaseOrderResult
    {
        public Exception Exception;

        public BaseOrderResult()
        { }

        public BaseOrderResult(Exception exception)
        {
            this.Exception = exception;
        }
    }
}
