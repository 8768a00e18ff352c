/*
 * Adapts a SynchManager to the host's monitor interface for running and reporting synchronization.
 * The manager is created in Initialize and stays null before that, so status and error text return
 * empty strings, Synchronize returns false and abort and report calls do nothing. Its
 * status-change event is relayed as the plugin's own event.
 */
using System;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Welmelio.Common.PluginSystem;
using System.Xml;
using AlveRa.Common;
using AlveRa.Settings;
using Welmelio.Common.Report;
using AlveRa.Synch;

namespace AlveRa
{
    public class CoreMonitor : Core, IMonitorPlugin
    {
        private SynchManager synchManager;

        public CoreMonitor()
        {
            synchManager = null;
        }

        #region IPlugin Members

        public override void Initialize()
        {
            synchManager = new SynchManager();
            // Subscribing here means the relay only exists once a manager has been created.
            synchManager.StatusMessageChanged += synchManager_StatusMessageChanged;
        }

        #endregion

        public event PluginEventHandler StatusMessageChanged = delegate { };


        #region IMonitorPlugin Members

        public string StatusMessage
        {
            get
            {
                if(synchManager != null)
                    return synchManager.StatusMessage;
                return String.Empty;
            }
        }

        public string ErrorMessage
        {
            get
            {
                if (synchManager != null)
                    return synchManager.ErrorMessage;
                return String.Empty;
            }
        }

        public void AbortSynchronization()
        {
            // Abort is only called when a synchronization is actually running.
            if (synchManager != null && synchManager.IsRunning)
                synchManager.Abort();
        }

        public bool Synchronize(XmlDocument resumeDoc)
        {
            // Runs a real, non-simulated synchronization.
            return Synchronize(resumeDoc, false);
        }

        public bool Synchronize(XmlDocument resumeDoc, bool simulate)
        {
            // The simulate flag is passed straight to SynchManager; without a manager the result
            // is false.
            return (synchManager != null && synchManager.Synchronize(resumeDoc, simulate));
        }

        public void AddReportSection(SynchReport report)
        {
            if (synchManager != null)
            {
                synchManager.AddReportSection(report);
            }
        }

        void synchManager_StatusMessageChanged(object sender, EventArgs e)
        {
            // Re-raises with this plugin in the args, keeping the original sender.
            StatusMessageChanged(sender, new PluginEventArgs(this));
        }

        #endregion
    }
}
