/*
 * Waits for a go-ahead event from RestartWrapper, sleeps for a configured delay, optionally copies
 * a replacement file into the install path, and then starts either a named Windows service or an
 * executable from the install path. Set the public fields before calling Run, because Run reads
 * them only after the wait.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using Welmelio.Common.Settings;

namespace SolleNix
{
    class Restarter
    {
        private RestartWrapper restartWrapper;
        private bool goAhead;
        public string Replace;
        public string Execute;
        public string ServiceName;
        public int Delay;

        public Restarter()
        {
            restartWrapper = new RestartWrapper();
            restartWrapper.GoAhead += new System.EventHandler(restartWrapper_GoAhead);
        }

        private void restartWrapper_GoAhead(object sender, System.EventArgs e)
        {
            goAhead = true;
        }

        public void Run()
        {
            // goAhead is set only by the RestartWrapper event handler, so Run polls it once a
            // second. Delay is in seconds: a Delay of 5 adds a 5000 ms sleep.
            while (!goAhead)
            {
                Thread.Sleep(1000);
            }

            Thread.Sleep(Delay * 1000);

            if (!string.IsNullOrEmpty(Replace))
            {
                // The source directory is the folder of the running assembly, taken from its
                // CodeBase URI and unescaped. The copy overwrites any file of the same name in the
                // install path.
                UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                string path = Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
                File.Copy(path + Path.DirectorySeparatorChar + Replace, SettingsManager.InstallPath + Replace, true);
            }

            // A non-empty ServiceName takes precedence. Execute is used only when ServiceName is
            // null or empty.
            if (!string.IsNullOrEmpty(ServiceName))
            {
                ServiceController controller = new ServiceController(ServiceName);
                controller.Start();
                controller.Close();
            }
            else
            {
                Process.Start(SettingsManager.InstallPath + Execute);
            }
        }
    }
}
