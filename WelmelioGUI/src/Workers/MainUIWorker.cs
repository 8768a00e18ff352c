/*
 * Runs GUI requests on one worker thread, away from the caller's thread. Each Begin method wraps
 * its arguments in an order and queues it. The worker takes the orders in arrival order, runs each
 * to completion and raises the matching completion event on the worker thread, passing back the
 * caller's context. Folder size orders differ: each runs on a thread of its own, and a newer one
 * for the same plugin aborts the older one. A mutex guards the queue, a semaphore counts wake-ups,
 * and WorkerBusy reports when the queue turns non-empty and when the worker finds it empty.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Welmelio.Common.LogSystem;
using Welmelio.Common.Presentation;
using Welmelio.Workers.Orders;

namespace Welmelio.Workers
{
    public delegate void WorkerBusyHandler(object sender, WorkerBusyEventArgs e);
    public delegate void WorkerTreeNodeDescriptorEventHandler(object sender, WorkerTreeNodeDescriptorEventArgs e);
    public delegate void WorkerListViewItemDescriptorEventHandler(object sender, WorkerListViewItemDescriptorEventArgs e);
    public delegate void WorkerSuccessEventHandler(object sender, WorkerSuccessEventArgs e);
    public delegate void WorkerSizeEventHandler(object sender, WorkerSizeEventArgs e);

    public class MainUIWorker
    {
        /// <summary>
        /// Every event starts with an empty delegate, so raising it needs no null check even when
        /// nothing is subscribed.
        /// </summary>
        public event WorkerBusyHandler WorkerBusy = delegate { };
        public event WorkerSuccessEventHandler RemoveFolderCompleted = delegate { };
        public event WorkerTreeNodeDescriptorEventHandler GetLocalFoldersCompleted = delegate { };
        public event WorkerListViewItemDescriptorEventHandler GetLocalFilesCompleted = delegate { };
        public event WorkerSizeEventHandler GetLocalFolderSizeCompleted = delegate { };
        public event WorkerTreeNodeDescriptorEventHandler GetRemoteFoldersCompleted = delegate { };
        public event WorkerListViewItemDescriptorEventHandler GetRemoteFilesCompleted = delegate { };
        public event WorkerSuccessEventHandler RestoreFolderCompleted = delegate { };
        public event WorkerSuccessEventHandler RestoreFileCompleted = delegate { };        
        
        private Thread thread;
        /// <summary>
        /// Start and Stop change this under lock(this), and Main checks it again under the same
        /// lock after each wake-up.
        /// </summary>
        private bool running;
        private Queue<BaseOrder> orderQueue;
        private Mutex orderQueueMutex;
        /// <summary>
        /// Starts at zero. Each queued order adds one release and Stop adds one more, so the worker
        /// wakes once per order or stop.
        /// </summary>
        private Semaphore orderSemaphore;
        /// <summary>
        /// Folder size orders that may still be running. The list is read and changed only on the
        /// worker thread, by Main and its two helpers, so no lock guards it.
        /// </summary>
        private List<BackgroundOrder> backgroundOrders;

        public MainUIWorker()
        {
            this.orderQueue = new Queue<BaseOrder>();
            this.orderQueueMutex = new Mutex(false);
            this.orderSemaphore = new Semaphore(0, int.MaxValue);
            this.backgroundOrders = new List<BackgroundOrder>();
            this.thread = new Thread(this.Main);
            this.thread.Name = "SymeVelWorker";
            this.running = false;
        }

        /// <summary>
        /// Running is set here before the thread starts, so a second Start does nothing and a Stop
        /// right after Start still ends the thread.
        /// </summary>
        public void Start()
        {
            lock(this)
            {
                if(this.running == false)
                {
                    this.running = true;
                    this.thread.Start();
                }
            }
        }

        /// <summary>
        /// Releases the semaphore so a worker blocked in WaitOne wakes, sees running cleared and
        /// leaves its loop. Join happens outside the lock because the worker takes that same lock
        /// to check the flag. Orders still queued at that point are never run.
        /// </summary>
        public void Stop()
        {
            bool join = false;

            lock (this)
            {
                if (this.running)
                {
                    this.running = false;
                    this.orderSemaphore.Release();
                    join = true;
                }
            }

            if (join)
            {
                thread.Join();
            }
        }

        /// <summary>
        /// Each Begin method returns at once, and its result arrives later through the matching
        /// Completed event together with ctx. The plugin for handlerGuid is looked up when the
        /// order is built, on the caller's thread.
        /// </summary>
        public void BeginRemoveFolder(Guid handlerGuid, TreeNodeDescriptor folder, object ctx)
        {
            this.QueueOrder(new RemoveFolderOrder(handlerGuid, folder, ctx));
        }

        public void BeginGetLocalFolders(Guid handlerGuid, TreeNodeDescriptor parent, object ctx)
        {
            this.QueueOrder(new GetLocalFoldersOrder(handlerGuid, parent, ctx));
        }

        public void BeginGetLocalFiles(Guid handlerGuid, TreeNodeDescriptor parent, object ctx)
        {
            this.QueueOrder(new GetLocalFilesOrder(handlerGuid, parent, ctx));
        }

        public void BeginGetLocalFolderSize(Guid handlerGuid, object ctx)
        {
            this.QueueOrder(new GetLocalFolderSizeOrder(handlerGuid, ctx));
        }

        public void BeginGetRemoteFolders(Guid handlerGuid, DateTime time, TreeNodeDescriptor parent, object ctx)
        {
            this.QueueOrder(new GetRemoteFoldersOrder(handlerGuid, time, parent, ctx));
        }
        
        public void BeginGetRemoteFiles(Guid handlerGuid, DateTime time, TreeNodeDescriptor parent, object ctx)
        {
            this.QueueOrder(new GetRemoteFilesOrder(handlerGuid, time, parent, ctx));
        }
        
        public void BeginRestoreFolder(Guid handlerGuid, DateTime time, List<TreeNodeDescriptor> folders, object ctx)
        {
            this.QueueOrder(new RestoreFolderOrder(handlerGuid, time, folders, ctx));
        }
        
        public void BeginRestoreFile(Guid handlerGuid, DateTime time, List<ListViewItemDescriptor> files, object ctx)
        {
            this.QueueOrder(new RestoreFileOrder(handlerGuid, time, files, ctx));
        }
        
        /// <summary>
        /// Example: on start the queue is empty, so WorkerBusy(false) is raised. Two quick Begin
        /// calls then raise WorkerBusy(true) once, for the empty-to-non-empty change, and leave the
        /// semaphore at 2. The worker runs both without an idle signal in between, because one
        /// order is still queued after the first, and raises WorkerBusy(false) on the following
        /// pass.
        /// </summary>
        private void Main()
        {
            while (this.running)
            {
                /*
                 * When the order queue is empty signal that the worker is idle.
                 */
                this.orderQueueMutex.WaitOne();

                if (this.orderQueue.Count == 0)
                {
                    this.WorkerBusy(this, new WorkerBusyEventArgs(false));
                }

                this.orderQueueMutex.ReleaseMutex();

                /*
                 * Wait for the next order to arrive.
                 */
                this.orderSemaphore.WaitOne();

                /*
                 * Check for break criteria.
                 */
                lock (this)
                {
                    // Needed because Stop's release also wakes the worker; without this check,
                    // Dequeue would run on an empty queue and throw.
                    if (!this.running)
                    {
                        break;
                    }
                }

                /*
                 * Fetch from queue
                 */
                this.orderQueueMutex.WaitOne();
                BaseOrder order = orderQueue.Dequeue();
                this.orderQueueMutex.ReleaseMutex();

                /*
                 * Execute order
                 */   
                this.removeOldBackgroundOrders();

                // Execute stores plugin errors in its result, so this catch sees other failures.
                // These include reading a null result when no plugin was found, and an exception
                // thrown by a completion handler. In both cases the same event is raised again
                // with a failed or null payload.
                if (order is RemoveFolderOrder)
                {
                    try
                    {
                        order.Execute();
                        RemoveFolderOrderResult orderResult = (RemoveFolderOrderResult)order.GetResult();
                        this.RemoveFolderCompleted(this, new WorkerSuccessEventArgs(orderResult.Success, orderResult.Exception, order.Ctx));
                    }
                    catch (Exception e)
                    {
                        this.RemoveFolderCompleted(this, new WorkerSuccessEventArgs(false, e, order.Ctx));
                    }
                }
                else if (order is GetRemoteFoldersOrder)
                {
                    try
                    {
                        order.Execute();
                        GetRemoteFoldersOrderResult orderResult = (GetRemoteFoldersOrderResult)order.GetResult();
                        this.GetRemoteFoldersCompleted(this, new WorkerTreeNodeDescriptorEventArgs(orderResult.Folders, orderResult.Exception, order.Ctx));
                    }
                    catch (Exception e)
                    {
                        this.GetRemoteFoldersCompleted(this, new WorkerTreeNodeDescriptorEventArgs(null, e, order.Ctx));
                    }
                }
                else if (order is GetRemoteFilesOrder)
                {
                    try
                    {
                        order.Execute();
                        GetRemoteFilesOrderResult orderResult = (GetRemoteFilesOrderResult)order.GetResult();
                        this.GetRemoteFilesCompleted(this, new WorkerListViewItemDescriptorEventArgs(orderResult.Files, orderResult.Exception, order.Ctx));
                    }
                    catch (Exception e)
                    {
                        this.GetRemoteFilesCompleted(this, new WorkerListViewItemDescriptorEventArgs(null, e, order.Ctx));
                    }
                }
                else if (order is GetLocalFoldersOrder)
                {
                    try
                    {
                        order.Execute();
                        GetLocalFoldersOrderResult orderResult = (GetLocalFoldersOrderResult)order.GetResult();
                        this.GetLocalFoldersCompleted(this, new WorkerTreeNodeDescriptorEventArgs(orderResult.Folders, orderResult.Exception, order.Ctx));
                    }
                    catch (Exception e)
                    {
                        this.GetLocalFoldersCompleted(this, new WorkerTreeNodeDescriptorEventArgs(null, e, order.Ctx));
                    }
                }
                else if (order is GetLocalFilesOrder)
                {
                    try
                    {
                        order.Execute();
						GetLocalFilesOrderResult orderResult = (GetLocalFilesOrderResult)order.GetResult();
                        this.GetLocalFilesCompleted(this, new WorkerListViewItemDescriptorEventArgs(orderResult.Files, orderResult.Exception, order.Ctx));
                    }
                    catch (Exception e)
                    {
                        this.GetLocalFilesCompleted(this, new WorkerListViewItemDescriptorEventArgs(null, e, order.Ctx));
                    }
                }
                else if (order is GetLocalFolderSizeOrder)
                {
                    // The earlier size order for the same plugin is aborted before this one is
                    // listed, so one size order per plugin remains. The new order is added and
                    // started here, on the worker thread, so every listed order has its thread set
                    // when the list is next read.
                    this.abortSimilarOrders((GetLocalFolderSizeOrder)order, typeof(GetLocalFolderSizeOrder));
                    this.backgroundOrders.Add((GetLocalFolderSizeOrder)order);
                    ((GetLocalFolderSizeOrder)order).ExecuteInBackground(this, this.GetLocalFolderSizeCompleted);
                }
                else if (order is RestoreFolderOrder)
                {
                    try
                    {
                        order.Execute();
                        RestoreFolderOrderResult orderResult = (RestoreFolderOrderResult)order.GetResult();
                        this.RestoreFolderCompleted(this, new WorkerSuccessEventArgs(orderResult.Success, orderResult.Exception, order.Ctx));
                    }
                    catch (Exception e)
                    {
                        this.RestoreFolderCompleted(this, new WorkerSuccessEventArgs(false, e, order.Ctx));
                    }
                }
                else if (order is RestoreFileOrder)
                {
                    try
                    {
                        order.Execute();
                        RestoreFileOrderResult orderResult = (RestoreFileOrderResult)order.GetResult();
                        this.RestoreFileCompleted(this, new WorkerSuccessEventArgs(orderResult.Success, orderResult.Exception, order.Ctx));
                    }
                    catch (Exception e)
                    {
                        this.RestoreFileCompleted(this, new WorkerSuccessEventArgs(false, e, order.Ctx));
                    }
                }
                else
                {
                    Common.LogSystem.Log.Instance.WriteLine(LogLevel.Warning, "Okänt kommando : " + order.GetType().ToString());
                }
            }

            // Raised after the loop ends, so listeners see the worker as idle after Stop even if
            // orders were left in the queue.
            this.WorkerBusy(this, new WorkerBusyEventArgs(false));
        }

        /// <summary>
        /// Walks by index and steps i back after each removal, because Remove shifts later items
        /// down. With [done, running], removing index 0 moves running to index 0, and i-- makes the
        /// loop check it next.
        /// </summary>
        private void removeOldBackgroundOrders()
        {
            for (int i = 0; i < this.backgroundOrders.Count; i++)
            {
                BackgroundOrder bgOrder = this.backgroundOrders[i];

                if (!bgOrder.isExecuting())
                {
                    this.backgroundOrders.Remove(bgOrder);
                    i--;
                }
            }
        }

        /// <summary>
        /// Matches the exact runtime type and the same plugin Identifier. Each match is aborted,
        /// joined and removed, with the same i-- step as above.
        /// </summary>
        private void abortSimilarOrders(BackgroundOrder order, Type orderType)
        {
            for (int i = 0; i < this.backgroundOrders.Count; i++)
            {
                BackgroundOrder bgOrder = this.backgroundOrders[i];

                if (bgOrder.GetType().Equals(orderType) && bgOrder.Plugin.Identifier == order.Plugin.Identifier)
                {
                    bgOrder.AbortExection();
                    this.backgroundOrders.Remove(bgOrder);
                    i--;
                }
            }
        }

        /// <summary>
        /// WorkerBusy(true) is raised on the caller's thread while the mutex is held, and only when
        /// the queue goes from empty to non-empty. The semaphore is released only after the order
        /// is in the queue, so a woken worker always finds it.
        /// </summary>
        private void QueueOrder(BaseOrder order)
        {
            this.orderQueueMutex.WaitOne();

            if (this.orderQueue.Count == 0)
            {
                this.WorkerBusy(this, new WorkerBusyEventArgs(true));
            }

            this.orderQueue.Enqueue(order);
            this.orderQueueMutex.ReleaseMutex();
            this.orderSemaphore.Release();
        }
    }

    public class WorkerBusyEventArgs : EventArgs
    {
        public bool Busy;
        public WorkerBusyEventArgs(bool busy)
        {
            this.Busy = busy;
        }
    }

    /// <summary>
    /// Shared payload of the completion events: Context is the ctx passed to the Begin call, and
    /// Exception is null when the order succeeded.
    /// </summary>
    public abstract class WorkerContextEventArgs : EventArgs
    {
        public Exception Exception;
        public Object Context;

        public WorkerContextEventArgs(Exception exception, object context) : base()
        {
            this.Exception = exception;
            this.Context = context;
        }
    }

    public class WorkerSuccessEventArgs : WorkerContextEventArgs
    {
        public bool Success;
        
        public WorkerSuccessEventArgs(bool success, Exception exception, object context) : base(exception, context)
        {
            this.Success = success;
        }
    }

    public class WorkerSizeEventArgs : WorkerContextEventArgs
    {
        /// <summary>
        /// Value from the plugin's GetBackupSize; it stays 0 when that call threw.
        /// </summary>
        public long Size;

        public WorkerSizeEventArgs(long size, Exception exception, object context) : base(exception, context)
        {
            this.Size = size;
        }
    }

    public class WorkerTreeNodeDescriptorEventArgs : WorkerContextEventArgs
    {
        /// <summary>
        /// Null when the worker's catch reported an exception. Otherwise it is the plugin's list,
        /// which may itself be null; local orders have already suffixed its icon keys with the
        /// plugin identifier.
        /// </summary>
        public List<TreeNodeDescriptor> DescriptorList;

        public WorkerTreeNodeDescriptorEventArgs(List<TreeNodeDescriptor> descriptorList, Exception exception, object context) : base(exception, context)
        {
            this.DescriptorList = descriptorList;
        }
    }

    public class WorkerListViewItemDescriptorEventArgs : WorkerContextEventArgs
    {
        public List<ListViewItemDescriptor> DescriptorList;

        public WorkerListViewItemDescriptorEventArgs(List<ListViewItemDescriptor> descriptorList, Exception exception, object context) : base(exception, context)
        {
            this.DescriptorList = descriptorList;
        }
    }
}
