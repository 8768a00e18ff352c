/*
 * Waits until the RestartWrapper raises GoAhead, then waits Delay more seconds. It may then copy
 * the file named by Replace from the folder this assembly runs from into
 * SettingsManager.InstallPath. Finally it starts either the Windows service named ServiceName or,
 * when that is empty, the program Execute under the install path. The public fields are read only
 * after GoAhead and the delay, so they must be set by then.
 */
using System;
using Welmelio.Common.Settings;
using System.Threading;
using System.IO;
using System.Diagnostics;
using System.Reflection;

namespace SolleNix {
    class Restarter {
        private RestartWrapper restartWrapper;
        private bool goAhead = false;

        public string Replace = string.Empty;
        public string Execute = string.Empty;
        public string ServiceName = string.Empty;
        public int Delay = 0;

        public Restarter() {
            restartWrapper = new RestartWrapper();
            restartWrapper.GoAhead += new EventHandler(restartWrapper_GoAhead);
        }

        void restartWrapper_GoAhead(object sender, EventArgs e) {
            goAhead = true;
        }

        public void Run() {
            // Polls once a second, so Run blocks its calling thread until the GoAhead handler has
            // set the flag.
            while (!goAhead) {
                Thread.Sleep(1000);
            }

            Thread.Sleep(Delay * 1000);

            if (!String.IsNullOrEmpty(Replace)) {
                // CodeBase is a file URI, so its path is unescaped before taking the folder; for
                // example %20 becomes a space.
                UriBuilder codeBase = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                string source = Path.GetDirectoryName(Uri.UnescapeDataString(codeBase.Path));

                File.Copy(source + Path.DirectorySeparatorChar + Replace, SettingsManager.InstallPath + Replace, true);
            }

            if (!String.IsNullOrEmpty(ServiceName)) {
                System.ServiceProcess.ServiceController service = new System.ServiceProcess.ServiceController(ServiceName);
                service.Start();

                service.Close();
            } else {
                Process.Start(SettingsManager.InstallPath + Execute);
            }
        }
    }
}
