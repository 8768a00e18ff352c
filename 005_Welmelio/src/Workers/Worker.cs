using System.Windows.Forms;

namespace Welmelio.Workers {
    public delegate void WorkerBusyHandler(object sender, WorkerBusyEventArgs busy);
    public delegate void WorkerSizeEventHandler(object sender, WorkerSizeEventArgs e);
    public delegate void WorkerListViewItemDescriptorEventHandler(object sender, WorkerListViewItemDescriptorEventArgs e);
    public delegate void WorkerTreeNodeDescriptorEventHandler(object sender, WorkerTreeNodeDescriptorEventArgs e);
    public delegate void WorkerSuccessEventHandler(object sender, WorkerSuccessEventArgs e);
}
