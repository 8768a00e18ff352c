using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceProcess;
using System.Threading;
using System.Xml;
using BelroVo.Components;
using SolleNix;
using Welmelio.Common.LogSystem;
using Welmelio.Common.Settings;

namespace BelroVo
{
    /// <summary>
    /// The updater service. At start and on the CheckForUpdates command it reads the update
    /// manifest (update.xml at the address UpdateAddress in app.config):
    /// &lt;updates&gt;&lt;component name=".." version=".."&gt;&lt;files type="Linux"&gt;&lt;file size=".." arch="Any"
    /// [restart] [service] [self]&gt;Name&lt;/file&gt;..., the files lying beside the manifest. A component
    /// is new when its version is higher than the installed file's. What then happens follows
    /// SettingsManager.AutoUpdaterMethod: AskMeFirst signals "Update available" and waits for the
    /// command, AutoUpdate downloads the files to TEMP, hands each to SolleNix and signals
    /// "Go ahead", NeverUpdate does nothing.
    /// </summary>
    public class Updater : ServiceBase
    {
        /// <summary>
        /// The notifier's CustomCommands.CheckForUpdates.
        /// </summary>
        public const int CheckForUpdates = 190;

        private RestartWrapper restartWrapper;
        private bool foreground;
        private object syncObj = new object();

        public Updater()
        {
            ServiceName = "BelroVo";
            CanStop = true;
        }

        protected override void OnStart(string[] args)
        {
            restartWrapper = new RestartWrapper();
            new Thread(() => Check(false)).Start();
        }

        protected override void OnStop()
        {
            restartWrapper.Dispose();
        }

        protected override void OnCustomCommand(int command)
        {
            if (command == CheckForUpdates)
            {
                new Thread(() => Check(true)).Start();
            }
        }

        public void RunForeground()
        {
            foreground = true;
            restartWrapper = new RestartWrapper();
            Check(false);
            while (Console.ReadLine() != null)
            {
                Check(true);
            }
            OnStop();
        }

        /// <param name="told">True when the CheckForUpdates command asked for it: then an update is
        /// installed also where the user is asked first</param>
        internal void Check(bool told)
        {
            lock (syncObj)
            {
                try
                {
                    AutoUpdaterMethod method = SettingsManager.AutoUpdaterMethod;
                    if (method == AutoUpdaterMethod.NeverUpdate)
                    {
                        return;
                    }
                    List<UpdateComponent> updates = GetUpdates();
                    Log.Instance.WriteLine(LogLevel.Info, "Uppdateringar tillgängliga: " + updates.Count);
                    if (updates.Count == 0)
                    {
                        return;
                    }
                    if (method == AutoUpdaterMethod.AskMeFirst && !told)
                    {
                        restartWrapper.SignalUpdateAvailable();
                    }
                    else
                    {
                        Install(updates);
                    }
                }
                catch (Exception ex)
                {
                    Log.Instance.WriteLine(LogLevel.Warning, "Kunde inte söka efter uppdateringar", ex);
                }
            }
        }

        private static string UpdateAddress
        {
            get { return ConfigurationManager.AppSettings["UpdateAddress"]; }
        }

        private List<UpdateComponent> GetUpdates()
        {
            XmlDocument manifest = new XmlDocument();
            using (WebClient client = new WebClient())
            {
                manifest.LoadXml(client.DownloadString(UpdateAddress + "update.xml"));
            }
            Platform platform = Environment.OSVersion.Platform == PlatformID.Unix ? Platform.Linux : Platform.Windows;
            Architecture architecture = Environment.Is64BitOperatingSystem ? Architecture.x64 : Architecture.x86;

            List<UpdateComponent> updates = new List<UpdateComponent>();
            foreach (XmlElement element in manifest.SelectNodes("/updates/component"))
            {
                List<FileComponent> files = new List<FileComponent>();
                foreach (XmlNode fileNode in element.SelectNodes("*[@type]/file"))
                {
                    FileComponent file = new FileComponent(fileNode);
                    if (file.Platform == platform && (file.Architecture == Architecture.Any || file.Architecture == architecture))
                    {
                        files.Add(file);
                    }
                }
                if (files.Count == 0)
                {
                    continue;
                }
                UpdateComponent component = new UpdateComponent(element.GetAttribute("name"), InstalledVersion(files[0].Name));
                component.FileList = files;
                component.Version = new Version(element.GetAttribute("version"));
                if (component.IsNew)
                {
                    updates.Add(component);
                }
            }
            return updates;
        }

        private static Version InstalledVersion(string fileName)
        {
            string path = SettingsManager.InstallPath + fileName;
            string version = File.Exists(path) ? FileVersionInfo.GetVersionInfo(path).FileVersion : null;
            return version == null ? new Version(0, 0) : new Version(version);
        }

        private void Install(List<UpdateComponent> updates)
        {
            string workingPath = SettingsManager.TempPath + "BelroVo" + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(workingPath);
            bool restartSelf = false;
            List<string> replaced = new List<string>();
            foreach (UpdateComponent component in updates)
            {
                foreach (FileComponent file in component.FileList)
                {
                    using (WebClient client = new WebClient())
                    {
                        client.DownloadFile(UpdateAddress + file.Name, workingPath + file.Name);
                    }
                    if (new FileInfo(workingPath + file.Name).Length != file.Size)
                    {
                        throw new InvalidDataException("Fel storlek på nedladdad fil " + file.Name);
                    }
                    if (file.Restart && file.IsService && !file.RestartSelf)
                    {
                        StopService(file.ServiceName);
                    }
                    restartSelf |= file.RestartSelf;
                    if (!file.RestartSelf)
                    {
                        replaced.Add(file.Name);
                    }
                    restartWrapper.RunRestartWrapper(workingPath, file.Name, file.ServiceName, true, file.RestartSelf);
                }
            }
            // A helper hears only a "Go ahead" written once its watcher is up, a moment after its
            // start; so the signal is written each second until every helper has put its file in
            // place, for at most half a minute (this service's own file is put in place only after
            // it has stopped).
            DateTime until = DateTime.Now.AddSeconds(30);
            do
            {
                restartWrapper.SignalStart();
                Thread.Sleep(1000);
            }
            while (DateTime.Now < until && replaced.Exists(name => !InPlace(workingPath + name, SettingsManager.InstallPath + name)));
            if (restartSelf && !foreground)
            {
                // The helper waits a minute before it replaces this service and starts it again.
                Stop();
            }
        }

        private static bool InPlace(string downloaded, string installed)
        {
            try
            {
                return File.ReadAllBytes(downloaded).SequenceEqual(File.ReadAllBytes(installed));
            }
            catch (IOException)
            {
                return false;
            }
        }

        private static void StopService(string serviceName)
        {
            try
            {
                using (ServiceController service = new ServiceController(serviceName))
                {
                    service.Stop();
                    service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(60));
                }
            }
            catch (Exception ex)
            {
                Log.Instance.WriteLine(LogLevel.Warning, "Kunde inte stoppa tjänsten " + serviceName, ex);
            }
        }
    }
}
