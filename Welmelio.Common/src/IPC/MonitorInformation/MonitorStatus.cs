/*
 * Reports the state of the monitor Windows service and, while it runs, reads its status from
 * Monitor.xml in SettingsManager.DataPath. The read is guarded by a named global mutex so it does
 * not overlap with another process that holds the same mutex. The result is null when the service
 * state cannot be queried, defaults when the service is stopped or the file is missing, and
 * otherwise holds the busy flag, description and last sync time from the XML. The singleton takes
 * a lock on every access to Instance.
 */
using System;
using System.ServiceProcess;
using System.Threading;
using System.Security.AccessControl;
using System.Security.Principal;
using Welmelio.Common.Settings;
using System.IO;
using System.Xml;

namespace Welmelio.Common.IPC.MonitorInformation
{
    public class MonitorStatus
    {
        private static MonitorStatus instance = null;
        private static object lockobject = new object();
        private ServiceController serviceController = null;
        private Mutex monitorMutex = null;

        public static MonitorStatus Instance
        {
            get
            {
                lock (lockobject)
                {
                    if (instance == null)
                    {
                        instance = new MonitorStatus();
                    }
                    return instance;
                }
            }
        }

        private MonitorStatus()
        {
            bool mutexCreated;
            MutexAccessRule rule = new MutexAccessRule(
                new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                MutexRights.FullControl,
                AccessControlType.Allow);

            MutexSecurity mutexSecurity = new MutexSecurity();
            mutexSecurity.AddAccessRule(rule);
            // Global and open to every account, like the VSSManager mutex, so processes in other
            // sessions share it.
            monitorMutex = new Mutex(false, @"Global\EA289F28-CA78-4d6b-ABC7-0E3DB6E40412", out mutexCreated, mutexSecurity);

            serviceController = new ServiceController("WelmelioMonitor");
        }

        public MonitorInformation? GetMonitorInformation()
        {
            bool? running = IsServiceRunning();
            if (!running.HasValue) return null;
            MonitorInformation mInfo = new MonitorInformation();
            mInfo.description = string.Empty;
            mInfo.lastSynch = new DateTime(0);
            mInfo.serviceBusy = false;
            mInfo.serviceRunning = running.Value;

            // A stopped service gets empty description, zero lastSynch and busy false without
            // touching the file.
            if (!mInfo.serviceRunning) return mInfo;

            try
            {
                if (File.Exists(SettingsManager.DataPath + "Monitor.xml"))
                {
                    System.Xml.XmlDocument statusDocument = new System.Xml.XmlDocument();
                    try
                    {
                        // Waits at most five seconds; on timeout the document stays empty, every
                        // SelectSingleNode below returns null, and the defaults remain.
                        if (monitorMutex.WaitOne(5000, false))
                        {
                            try
                            {
                                Stream stream = File.Open(SettingsManager.DataPath + "Monitor.xml", System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
                                statusDocument.Load(stream);
                                stream.Close();
                                stream.Dispose();
                                stream = null;
                            }
                            finally
                            {
                                monitorMutex.ReleaseMutex();
                            }
                        }
                    }
                    catch (AbandonedMutexException)
                    {
                        // The wait acquired the mutex that its former owner left
                        monitorMutex.ReleaseMutex();
                    }
                    System.Xml.XmlNode node = statusDocument.SelectSingleNode("descendant::status");
                    // Only the exact text "busy" sets the flag; a missing node or any other text
                    // leaves it false.
                    mInfo.serviceBusy = node != null && node.InnerText == "busy";
                    node = statusDocument.SelectSingleNode("descendant::description");
                    if (node != null)
                    {
                        // CRLF pairs become spaces, so a multi-line description is returned as one
                        // line.
                        mInfo.description = node.InnerText.Replace("\r\n", " ");
                    }
                    node = statusDocument.SelectSingleNode("descendant::lastSynch");
                    if (node != null)
                    {
                        // The node holds UTC ticks; for example "0" gives DateTime(0), which is
                        // left unconverted as the never-synced value.
                        mInfo.lastSynch = new DateTime(Int64.Parse(node.InnerText), DateTimeKind.Utc);
                        if (mInfo.lastSynch.Ticks != 0)
                        {
                            mInfo.lastSynch = mInfo.lastSynch.ToLocalTime();
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return mInfo;
        }

        /// <summary>
        /// Null stands for an unknown state: any exception from Refresh or Status, for instance
        /// when the service is not installed, makes GetMonitorInformation return null.
        /// </summary>
        private bool? IsServiceRunning()
        {
            try
            {
                serviceController.Refresh();
                return serviceController.Status == ServiceControllerStatus.Running;
            }
            catch (Exception)
            { }
            return null;
        }
    }
}
