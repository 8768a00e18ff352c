using System;
using System.ServiceProcess;
using Welmelio.Common.Settings;

namespace BelroVo
{
    static class Program
    {
        /// <summary>
        /// Runs the updater as the BelroVo service, or in the foreground with -cl: then each line
        /// read from the console stands for the CheckForUpdates command, and the end of input stops it.
        /// </summary>
        static void Main(string[] args)
        {
            SettingsManager.Init();
            Updater updater = new Updater();
            if (Array.IndexOf(args, "-cl") >= 0)
            {
                updater.RunForeground();
            }
            else
            {
                ServiceBase.Run(updater);
            }
        }
    }
}
