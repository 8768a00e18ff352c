/*
 * Reads command-line switches into a Restarter, then hands control to its Run method, which does
 * the waiting, copying and launching. Each switch is accepted either as its own argument followed
 * by the value, or joined to its value by one separator character. Arguments it does not recognise
 * are ignored.
 */
using System;
using Welmelio.Common.Settings;

namespace SolleNix
{
    class Program
    {
        static void Main(string[] args)
        {
            // Initialised before Run, which later reads SettingsManager.InstallPath.
            SettingsManager.Init();

            Restarter restarter = new Restarter();

            for (int i = 0; i < args.Length; i++)
            {
                // Exact matches are tested before StartsWith, so a bare switch takes the following
                // argument as its value and skips it through ++i.
                if (args[i] == "/delay")
                {
                    restarter.Delay = int.Parse(args[++i]);
                }
                else if (args[i].StartsWith("/delay"))
                {
                    // Substring(7) skips the six switch characters plus one separator, so
                    // "/delay:5" gives 5.
                    restarter.Delay = int.Parse(args[i].Substring(7));
                }
                else if (args[i] == "/replace")
                {
                    restarter.Replace = args[++i];
                }
                else if (args[i].StartsWith("/replace"))
                {
                    restarter.Replace = args[i].Substring(9);
                }
                else if (args[i] == "/exec")
                {
                    restarter.Execute = args[++i];
                }
                else if (args[i].StartsWith("/exec"))
                {
                    restarter.Execute = args[i].Substring(6);
                }
                else if (args[i] == "/service")
                {
                    restarter.ServiceName = args[++i];
                }
                else if (args[i].StartsWith("/service"))
                {
                    restarter.ServiceName = args[i].Substring(9);
                }
            }

            restarter.Run();
        }
    }
}
