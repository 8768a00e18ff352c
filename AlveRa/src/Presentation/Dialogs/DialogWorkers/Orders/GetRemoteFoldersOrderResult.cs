/*
 * Result of a remote folder query: the child folder list, set after construction, plus any
 * exception.
 */
using System;
using System.Collections.Generic;

using Welmelio.Common.Presentation;

namespace AlveRa.Presentation.Dialogs.DialogWorkers.Orders
{
	class GetRemoteFoldersOrderResult : BaseOrderResult
	{
		public List<TreeNodeDescriptor> Folders;

		public GetRemoteFoldersOrderResult(Exception exception) : base(exception)
		{ }
	}
}
