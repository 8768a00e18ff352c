/*
 * Waits for a GoAhead event from a RestartWrapper, then pauses a further number of seconds. It may
 * then copy one named file from this program's folder into the install folder. Finally it starts
 * either a Windows service or a program under the install path. The event handler and Run share
 * only the goAhead flag.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.ServiceProcess;

namespace SolleNix
{
    class Restarter
    {
        private RestartWrapper restartWrapper;
        /// <summary>
        /// Set by the GoAhead handler; Run polls it once a second.
        /// </summary>
        private bool goAhead;
        public string Replace;
        public string Execute;
        public string ServiceName;
        public int Delay;

        public Restarter()
        {
            restartWrapper = new RestartWrapper();
            restartWrapper.GoAhead += restartWrapper_GoAhead;
        }

        private void restartWrapper_GoAhead(object? sender, EventArgs e)
        {
            goAhead = true;
        }

        public void Run()
        {
            while (!goAhead) Thread.Sleep(1000);
            // Delay is in seconds, e.g. 5 gives 5000 ms; the default of 0 adds no wait.
            Thread.Sleep(Delay * 1000);

            if (!string.IsNullOrEmpty(Replace))
            {
                // CodeBase is a URI, so its path is unescaped before the directory is taken.
                UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                string path = Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path)) ?? "";
                string exefolder = Welmelio.Common.Settings.SettingsManager.InstallPath;
                // The third argument lets the copy overwrite an existing file.
                File.Copy(path + Path.DirectorySeparatorChar + Replace, exefolder + Replace, true);
            }

            // A service name takes precedence; Execute is launched only when no service name is
            // given.
            if (!string.IsNullOrEmpty(ServiceName))
            {
                ServiceController controller = new ServiceController(ServiceName);
                controller.Start();
                controller.Close();
            }
            else
            {
                System.Diagnostics.Process.Start(Welmelio.Common.Settings.SettingsManager.InstallPath + Execute);
            }
        }
    }
}
