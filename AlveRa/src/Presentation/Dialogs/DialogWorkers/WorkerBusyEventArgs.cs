/*
 * Carries whether the worker currently has queued orders to run.
 */
using System;

namespace AlveRa.Presentation.Dialogs.DialogWorkers
{
	public class WorkerBusyEventArgs : EventArgs
	{
		public bool Busy;

		public WorkerBusyEventArgs(bool busy)
		{
			this.Busy = busy;
		}
	}
}
