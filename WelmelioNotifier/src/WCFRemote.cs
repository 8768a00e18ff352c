using System.ServiceModel;
using System.ServiceModel.Channels;

using Welmelio.Common.LogSystem;
using WelmelioNotifier.MonitorWCF;

namespace WelmelioNotifier
{
    class WCFRemote
    {

        /// <summary>
        /// Each call returns a new client instance; the caller owns it and should close it.
        /// </summary>
        internal static IMonitorReceiver getMonitor()
        {
            return new MonitorReceiverClient();
        }
    }
}
