using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;
using System.Xml;
using Welmelio.Common;
using Welmelio.Common.Communication;
using Welmelio.Common.LogSystem;
using Welmelio.Common.PluginSystem;
using Welmelio.Common.Report;
using Welmelio.Common.Settings;
using Welmelio.IPC;

namespace Welmelio
{
    /// <summary>
    /// The backup service. It loads the monitor plugins, waits for the next backup time of the
    /// schedule in SettingsManager (or for InvokeTimerNow), runs every plugin's Synchronize inside
    /// one synch batch, saves the report and keeps Monitor.xml up to date. All plugin work is done
    /// on the thread that runs Start; the other entry points only signal it.
    /// </summary>
    public class Monitor : ServiceBase
    {
        public delegate void DelegateMonitor();

        /// <summary>
        /// Custom command sent by the GUI for an enterprise setup ("-enterpriseSetup").
        /// </summary>
        public const int COMMAND_ENTERPRISE_SETUP = 188;

        /// <summary>
        /// Custom command sent by the GUI after the install settings have been saved.
        /// </summary>
        public const int COMMAND_AFTER_INSTALL = 189;

        public bool CommandLine = false;
        public bool RunDebug = false;
        public bool Simulate = false;
        public string SingleModule = string.Empty;

        private static Monitor current = null;

        private ManualResetEvent stopEvent = new ManualResetEvent(false);
        private AutoResetEvent runNowEvent = new AutoResetEvent(false);
        private AutoResetEvent reloadEvent = new AutoResetEvent(false);
        private Thread workerThread = null;
        private ServiceHost receiverHost = null;
        private volatile IMonitorPlugin runningPlugin = null;
        private UpdateIntervalMethod scheduledMethod;
        private DateTime scheduledTime;

        public Monitor()
        {
            this.ServiceName = "WelmelioMonitor";
            this.CanStop = true;
            this.CanShutdown = true;
        }

        #region Service control

        protected override void OnStart(string[] args)
        {
            // The service control manager waits for OnStart to return, so the monitor runs on its
            // own thread.
            workerThread = new Thread(new ThreadStart(Start));
            workerThread.Start();
        }

        protected override void OnStop()
        {
            stopEvent.Set();

            IMonitorPlugin plugin = runningPlugin;
            if (plugin != null)
            {
                plugin.AbortSynchronization();
            }

            if (workerThread != null)
            {
                workerThread.Join(new TimeSpan(0, 0, 60));
            }
        }

        protected override void OnShutdown()
        {
            OnStop();
        }

        protected override void OnCustomCommand(int command)
        {
            switch (command)
            {
                case COMMAND_ENTERPRISE_SETUP:
                    Log.Instance.WriteLine(LogLevel.Info, "Tog emot kommando för företagsinstallation.");
                    InvokeLoadSettings();
                    break;
                case COMMAND_AFTER_INSTALL:
                    Log.Instance.WriteLine(LogLevel.Info, "Tog emot kommando efter installation.");
                    InvokeLoadSettings();
                    break;
                default:
                    base.OnCustomCommand(command);
                    break;
            }
        }

        /// <summary>
        /// Starts a backup at once (used when new credentials have been given).
        /// </summary>
        public static void InvokeTimerNow()
        {
            Monitor monitor = current;
            if (monitor != null)
            {
                monitor.runNowEvent.Set();
            }
        }

        /// <summary>
        /// Reloads the settings, the plugins and, for an enterprise install, its settings.
        /// </summary>
        public static void InvokeLoadSettings()
        {
            Monitor monitor = current;
            if (monitor != null)
            {
                monitor.reloadEvent.Set();
            }
        }

        #endregion

        #region Main loop

        /// <summary>
        /// Runs the monitor until it is stopped. With SingleModule set, runs that module's backup
        /// once and returns.
        /// </summary>
        public void Start()
        {
            current = this;

            if (RunDebug)
            {
                Log.Instance.LogLevel = LogLevel.Debug;
            }

            Log.Instance.WriteLine(LogLevel.Info, "Monitorn startar.");
            StatusReporter.Initialize();
            LoadSettings();

            if (SingleModule != string.Empty)
            {
                RunBackup(SingleModule);
                return;
            }

            OpenReceiver();
            SettingsManager.Instance.SettingChanged += new EventHandler(SettingsManager_SettingChanged);
            StatusReporter.SetStatus(StatusReporter.STATUS_IDLE, string.Empty);

            try
            {
                DateTime next = GetNextBackupTime();
                WaitHandle[] events = new WaitHandle[] { stopEvent, runNowEvent, reloadEvent };

                while (true)
                {
                    // Waits at most an hour at a time, so a schedule that never runs (Manual) or a
                    // changed clock is handled as well.
                    double wait = Math.Max(0, Math.Min((next - DateTime.Now).TotalMilliseconds, 3600000));
                    int signaled = WaitHandle.WaitAny(events, (int)wait, false);

                    if (signaled == 0)
                    {
                        break;
                    }

                    if (signaled == 2)
                    {
                        LoadSettings();
                        next = GetNextBackupTime();
                        continue;
                    }

                    if (signaled == 1 || DateTime.Now >= next)
                    {
                        RunBackup(null);
                        next = GetNextBackupTime();
                    }
                }
            }
            finally
            {
                SettingsManager.Instance.SettingChanged -= new EventHandler(SettingsManager_SettingChanged);
                CloseReceiver();
                Log.Instance.WriteLine(LogLevel.Info, "Monitorn stannar.");
            }
        }

        /// <summary>
        /// The default schedule runs once a day at the start hour of MainSettings.xml; the others
        /// are worked out by SettingsManager.
        /// </summary>
        private DateTime GetNextBackupTime()
        {
            scheduledMethod = SettingsManager.UpdateIntervalMethod;
            scheduledTime = SettingsManager.GetUpdateTime();

            DateTime next = SettingsManager.GetNextUpdate();

            if (scheduledMethod == UpdateIntervalMethod.Default)
            {
                next = DateTime.Today.AddHours(scheduledTime.Hour);
                if (next <= DateTime.Now)
                {
                    next = next.AddDays(1);
                }
            }

            Log.Instance.WriteLine(LogLevel.Debug, "Nästa säkerhetskopiering: " + next.ToString());
            return next;
        }

        void SettingsManager_SettingChanged(object sender, EventArgs e)
        {
            // Other settings change often; only a new schedule moves the next backup.
            if (SettingsManager.UpdateIntervalMethod != scheduledMethod || SettingsManager.GetUpdateTime() != scheduledTime)
            {
                reloadEvent.Set();
            }
        }

        private void LoadSettings()
        {
            SettingsManager.LoadSettings();
            LoadPlugins();
        }

        /// <summary>
        /// Loads the plugins that are licensed now and, for an enterprise install, gives them the
        /// settings of the enterprise configuration.
        /// </summary>
        private void LoadPlugins()
        {
            PluginManager.ReloadMonitorPlugins();

            if (!SettingsManager.IsEnterprise)
            {
                return;
            }

            try
            {
                EnterpriseConfig enterpriseConfig = Communicator.GetEnterpriseConfig();

                if (enterpriseConfig != null)
                {
                    foreach (Guid guid in PluginManager.GetMonitorPluginGuids())
                    {
                        PluginManager.GetMonitorPlugin(guid).ApplyEnterpriseSettings(enterpriseConfig);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.WriteLine(LogLevel.Warning, "Kunde inte hämta företagsinställningar", ex);
            }
        }

        #endregion

        #region Backup

        /// <summary>
        /// One backup of all plugins, or only of the module given (its GUID or name).
        /// </summary>
        private void RunBackup(string onlyModule)
        {
            if (onlyModule == null)
            {
                LoadPlugins();
            }

            List<IMonitorPlugin> plugins = new List<IMonitorPlugin>();
            foreach (Guid guid in PluginManager.GetMonitorPluginGuids())
            {
                IMonitorPlugin plugin = PluginManager.GetMonitorPlugin(guid);
                Guid onlyGuid;

                if (onlyModule == null || (Guid.TryParse(onlyModule, out onlyGuid) ? onlyGuid == guid : plugin.DisplayName == onlyModule))
                {
                    plugins.Add(plugin);
                }
            }

            if (plugins.Count == 0)
            {
                Log.Instance.WriteLine(LogLevel.Warning, "Ingen modul att säkerhetskopiera" + (onlyModule == null ? "" : ": " + onlyModule));
                StatusReporter.SetStatus(StatusReporter.STATUS_IDLE, string.Empty);
                return;
            }

            SynchReportManager.Instance.LoadFromXml();
            SynchReport report = SynchReportManager.Instance.CreateReport();
            bool closed = false;

            try
            {
                SetStatus("Förbereder säkerhetskopiering");

                // The files go to the account's home server, asked for at every run.
                Communicator.GetHomeServer();

                // A simulation changes nothing on the server, so no batch is opened.
                uint batchId = Simulate ? 0 : Communicator.CreateSynchBatch();

                foreach (IMonitorPlugin plugin in plugins)
                {
                    if (stopEvent.WaitOne(0, false))
                    {
                        break;
                    }

                    SynchronizePlugin(plugin, report);
                }

                if (!Simulate)
                {
                    Communicator.CloseSynchBatch(batchId, null);
                }

                closed = true;
            }
            catch (Exception ex)
            {
                Log.Instance.WriteLine(LogLevel.Critical, "Säkerhetskopieringen misslyckades", ex);

                ReportSection section = report.CreateSection("Säkerhetskopiering");
                section.AppendDetail(section.CreateDetail(ReportDetail.DetailType.Error, ReportDetail.SeverityLevel.CriticalError, 0, "Säkerhetskopieringen kunde inte slutföras", ex.Message));
                report.AppendReportSection(section);
            }

            SynchReportManager.Instance.AddReport(report);
            SynchReportManager.Instance.SaveToXml();

            if (closed && !Simulate)
            {
                StatusReporter.LastSynchTime = DateTime.Now;
            }

            StatusReporter.SetStatus(StatusReporter.STATUS_IDLE, string.Empty);
        }

        /// <summary>
        /// Runs one plugin with its resume document, which keeps what failed for the next run; it
        /// is removed when the plugin reports full success.
        /// </summary>
        private void SynchronizePlugin(IMonitorPlugin plugin, SynchReport report)
        {
            string resumePath = SettingsManager.PluginDataPath + "resume_" + plugin.Identifier.ToString() + ".xml";
            XmlDocument resumeDoc = new XmlDocument();
            bool success = false;

            try
            {
                resumeDoc.Load(resumePath);
            }
            catch (Exception)
            {
                // Missing or unreadable: start without anything to resume.
                resumeDoc = new XmlDocument();
                resumeDoc.AppendChild(resumeDoc.CreateElement("resume"));
            }

            SetStatus(plugin.DisplayName);
            plugin.StatusMessageChanged += new PluginEventHandler(plugin_StatusMessageChanged);
            runningPlugin = plugin;

            try
            {
                success = plugin.Synchronize(resumeDoc, Simulate);

                if (!success)
                {
                    Log.Instance.WriteLine(LogLevel.Warning, plugin.DisplayName + ": " + plugin.ErrorMessage);
                }
            }
            finally
            {
                runningPlugin = null;
                plugin.StatusMessageChanged -= new PluginEventHandler(plugin_StatusMessageChanged);

                if (!Simulate)
                {
                    if (success)
                    {
                        File.Delete(resumePath);
                    }
                    else
                    {
                        Directory.CreateDirectory(SettingsManager.PluginDataPath);
                        resumeDoc.Save(resumePath);
                    }
                }

                plugin.AddReportSection(report);
            }
        }

        void plugin_StatusMessageChanged(object sender, PluginEventArgs e)
        {
            IMonitorPlugin plugin = e.Plugin as IMonitorPlugin;

            if (plugin != null)
            {
                SetStatus(plugin.StatusMessage);
            }
        }

        private void SetStatus(string description)
        {
            StatusReporter.SetStatus(StatusReporter.STATUS_BUSY, description);

            if (CommandLine)
            {
                Console.WriteLine(description);
            }
        }

        #endregion

        #region WCF

        /// <summary>
        /// Hosts MonitorReceiver; its endpoint is set in the program's configuration file.
        /// </summary>
        private void OpenReceiver()
        {
            try
            {
                receiverHost = new ServiceHost(typeof(MonitorReceiver));
                receiverHost.Open();
            }
            catch (Exception ex)
            {
                Log.Instance.WriteLine(LogLevel.Critical, "Kunde inte starta IPC-mottagaren", ex);
                receiverHost = null;
            }
        }

        private void CloseReceiver()
        {
            if (receiverHost != null)
            {
                try
                {
                    receiverHost.Close();
                }
                catch (Exception)
                {
                    receiverHost.Abort();
                }

                receiverHost = null;
            }
        }

        #endregion
    }
}
