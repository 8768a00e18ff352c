/*
 * Event data for a completed folder query: the child folder descriptors, which are null when the
 * query threw, along with the inherited exception and context.
 */
using System;
using System.Collections.Generic;

using Welmelio.Common.Presentation;

namespace AlveRa.Presentation.Dialogs.DialogWorkers
{
	public class WorkerTreeNodeDescriptorEventArgs : WorkerContextEventArgs
	{
		public List<TreeNodeDescriptor> DescriptorList;

		public WorkerTreeNodeDescriptorEventArgs(List<TreeNodeDescriptor> descriptorList, Exception exception, object context)
			:base(exception, context)
		{
			this.DescriptorList = descriptorList;
		}
	}
}
