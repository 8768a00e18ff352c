/*
 * Runs remote-folder queries on one background thread so the dialog is not blocked.
 * BeginGetRemoteFolders queues an order under orderQueueMutex and releases orderSemaphore once per
 * order. The thread waits on the semaphore, dequeues one order, executes it, and raises
 * GetRemoteFoldersCompleted with either the folders or the exception, plus the caller's context.
 * WorkerBusy reports true when an order enters an empty queue, false when the thread finds the
 * queue empty before waiting, and false again when it exits.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Welmelio.Common.Presentation;
using Welmelio.Common.PluginSystem;
using Welmelio.Common.LogSystem;

using AlveRa.Common;
using AlveRa.Presentation.Dialogs.DialogWorkers.Orders;

namespace AlveRa.Presentation.Dialogs.DialogWorkers
{
	public delegate void WorkerBusyHandler(object sender, WorkerBusyEventArgs busy);
	
	public delegate void WorkerTreeNodeDescriptorEventHandler(object sender, WorkerTreeNodeDescriptorEventArgs e);
	
	class ChooseFoldersDialogWorker
	{
		Thread thread;
		bool running;

		Queue<BaseOrder> orderQueue;
		Mutex orderQueueMutex;
		Semaphore orderSemaphore;

		/// <summary>
		/// Both events start with an empty handler so they can be raised without a null check. They
		/// fire on the worker thread, except WorkerBusy(true), which fires on the thread that
		/// queues the order.
		/// </summary>
		public event WorkerBusyHandler WorkerBusy = delegate { };
		public event WorkerTreeNodeDescriptorEventHandler GetRemoteFoldersCompleted = delegate { };

		public ChooseFoldersDialogWorker()
		{
			orderQueue = new Queue<BaseOrder>();
			orderQueueMutex = new Mutex();
			// Counts queued orders, so orders queued before Start are still handled once the
			// thread runs.
			orderSemaphore = new Semaphore(0, int.MaxValue);

			thread = new Thread(Main);
			thread.Name = "ChooseFoldersDialogWorker";

			running = false;
		}

		public void Start()
		{
			lock (this)
			{
				if (!running)
				{
					thread.Start();
				}
			}
		}

		public void Stop()
		{
			bool join = false;
			lock (this)
			{
				if (running)
				{
					running = false;
					// Wakes the thread if it is waiting on the semaphore, so that it sees running
					// is false and leaves the loop; orders still queued are not run.
					orderSemaphore.Release();
					join = true;
				}
			}
			if(join) thread.Join();
		}

		public void BeginGetRemoteFolders(Guid handlerGuid, DateTime time, TreeNodeDescriptor parent, object ctx)
		{
			QueueOrder(new GetRemoteFoldersOrder(handlerGuid, time, parent, ctx));
		}

		private void Main()
		{
	            lock (this)
			{
				running = true;
			}

			while (running)
			{
				orderQueueMutex.WaitOne();
				if (orderQueue.Count == 0)
				{
					WorkerBusy(this, new WorkerBusyEventArgs(false));
				}
				orderQueueMutex.ReleaseMutex();

				orderSemaphore.WaitOne();

				lock (this)
				{
					if (!running)
						break;
				}

				orderQueueMutex.WaitOne();
				BaseOrder order = orderQueue.Dequeue();
				orderQueueMutex.ReleaseMutex();

				if (order is GetRemoteFoldersOrder)
				{
					try
					{
						order.Execute();

						GetRemoteFoldersOrderResult result = (GetRemoteFoldersOrderResult)order.GetResult();
						GetRemoteFoldersCompleted(this, new WorkerTreeNodeDescriptorEventArgs(result.Folders, result.Exception, order.Ctx));
					}
					catch (Exception e)
					{
						GetRemoteFoldersCompleted(this, new WorkerTreeNodeDescriptorEventArgs(null, e, order.Ctx));
					}
				}
				else
				{
					Log.Instance.WriteLine(LogLevel.Warning, "Okänt kommando : " + order.GetType().ToString());
				}
			}

			WorkerBusy(this, new WorkerBusyEventArgs(false));
		}
		
		private void QueueOrder(BaseOrder order)
		{
			orderQueueMutex.WaitOne();

			if (orderQueue.Count == 0)
			{
				WorkerBusy(this, new WorkerBusyEventArgs(true));
			}

			orderQueue.Enqueue(order);
			orderQueueMutex.ReleaseMutex();

			orderSemaphore.Release();
		}
	}
}
