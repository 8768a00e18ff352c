/*
 * Carries the exception an order ended with; derived results add their own data.
 */
using System;

namespace AlveRa.Presentation.Dialogs.DialogWorkers.Orders
{
	class BaseOrderResult
	{
		public Exception Exception;

		public BaseOrderResult()
		{
		}

		public BaseOrderResult(Exception exception)
		{
			Exception = exception;
		}
	}
}
