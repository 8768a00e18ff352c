using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace Welmelio
{
    /// <summary>
    /// Registers the monitor as the service "WelmelioMonitor", started automatically and run as
    /// LocalSystem so it can read every file it backs up.
    /// </summary>
    [RunInstaller(true)]
    public class MonitorInstaller : Installer
    {
        private ServiceProcessInstaller serviceProcessInstaller;
        private ServiceInstaller serviceInstaller;

        public MonitorInstaller()
        {
            serviceProcessInstaller = new ServiceProcessInstaller();
            serviceProcessInstaller.Account = ServiceAccount.LocalSystem;

            serviceInstaller = new ServiceInstaller();
            serviceInstaller.ServiceName = "WelmelioMonitor";
            serviceInstaller.DisplayName = "Welmelio Monitor";
            serviceInstaller.Description = "Säkerhetskopierar enligt schemat i Welmelio.";
            serviceInstaller.StartType = ServiceStartMode.Automatic;

            Installers.Add(serviceProcessInstaller);
            Installers.Add(serviceInstaller);
        }
    }
}
