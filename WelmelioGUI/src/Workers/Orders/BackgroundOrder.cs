/*
 * Base class for orders that run on their own thread instead of the worker's. A subclass starts
 * that thread from ExecuteInBackground and stores the result, and the worker uses isExecuting and
 * AbortExection to prune and replace these orders.
 */
using System;
using System.Threading;

using Welmelio.Common.LogSystem;

namespace Welmelio.Workers.Orders
{
    internal abstract class BackgroundOrder : BaseOrder
    {
        protected BaseOrderResult result;
        protected Thread thread;

        public BackgroundOrder(Guid handlerGuid, Object ctx) : base(handlerGuid, ctx)
        { }

        /// <summary>
        /// Aborts the order's thread and waits for it to end. It requires ExecuteInBackground to
        /// have run, since thread is null before that.
        /// </summary>
        public void AbortExection()
        {
            this.thread.Abort();
            this.thread.Join();
        }

        public bool isExecuting()
        {
            if (this.thread != null && this.thread.IsAlive) 
            {
                return true;
            }

            return false;
        }

        public override void Execute()
        {
            /*
             * Calling Execute directly is not applicable for background orders.
             */
        }

        public abstract void ExecuteInBackground(Object caller, Object eventHandler);

        public override BaseOrderResult GetResult()
        {
            return this.result;
        }
    }
}
