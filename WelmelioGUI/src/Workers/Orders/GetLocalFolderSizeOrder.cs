/*
 * Asks the plugin for its backup size on a separate background thread and reports it through the
 * worker's size event. The worker calls ExecuteInBackground, which saves the caller and the
 * handler and starts Run. Run calls Execute, then raises the event with the size, any exception
 * and the order's context.
 */
using System;
using System.Threading;


namespace Welmelio.Workers.Orders
{
    internal class GetLocalFolderSizeOrder : BackgroundOrder
    {
        WorkerSizeEventHandler eventHandler;
        Object caller;

        public GetLocalFolderSizeOrder(Guid handlerGuid, object ctx) : base(handlerGuid, ctx)
        { }

        /// <summary>
        /// Here Execute does the work, unlike the empty base version. A failure leaves Size at 0
        /// and sets the exception.
        /// </summary>
        public override void Execute()
        {
            if (this.Plugin != null)
            {
                try
                {
                    long size = this.Plugin.GetBackupSize(); 
                    GetLocalFolderSizeOrderResult localResult = new GetLocalFolderSizeOrderResult(null);
                    localResult.Size = size;
                    this.result = localResult;
                }
                catch (Exception e)
                {
                    this.result = new GetLocalFolderSizeOrderResult(e);
                }
            }
        }

        public override BaseOrderResult GetResult()
        {
            return this.result;
        }

        public override void ExecuteInBackground(Object caller, Object eventHandler)
        {
            this.caller = caller;
            // The handler arrives as object and is cast here, so anything other than a
            // WorkerSizeEventHandler throws before the thread starts.
            this.eventHandler = (WorkerSizeEventHandler)eventHandler;

            this.thread = new Thread(new ThreadStart(Run));
            // A background thread, so a long size count does not keep the program alive at exit.
            this.thread.IsBackground = true;
            this.thread.Start();
        }

        private void Run()
        {
            this.Execute();
            GetLocalFolderSizeOrderResult sizeResult = (GetLocalFolderSizeOrderResult)this.GetResult();
            this.eventHandler(this.caller, new WorkerSizeEventArgs(sizeResult.Size, sizeResult.Exception, this.Ctx));
        }
    }

    internal class GetLocalFolderSizeOrderResult : BaseOrderResult
    {
        public long Size;
        public GetLocalFolderSizeOrderResult(Exception exception) : base(exception)
        { }
    }
}
