/*
 * Base event data that pairs an exception, which is null on success, with the context object the
 * caller supplied.
 */
using System;

namespace AlveRa.Presentation.Dialogs.DialogWorkers
{
	public abstract class WorkerContextEventArgs : EventArgs
	{
		public Exception Exception;
		public object Context;

		public WorkerContextEventArgs(Exception exception, object context)
		{
			this.Exception = exception;
			this.Context = context;
		}
	}
}
