/*
 * Handles the monitor's incoming IPC calls. addUser registers a user in settings, addUserPassword
 * stores credentials and then runs Monitor.InvokeTimerNow, and enterpriseInstalled logs the event
 * and runs Monitor.InvokeLoadSettings. Each method returns true whenever it returns normally, so a
 * failure reaches the caller only as an exception.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using Welmelio.Common.Settings;
using Welmelio.Common;
using System.ServiceModel;

namespace Welmelio.IPC
{
    /// <summary>
    /// This class is the handler for all the incomming IPC calls to the monitor.
    /// </summary>
    public class MonitorReceiver : IMonitorReceiver
    {
        public bool addUser(String username)
        {
            SettingsManager.AddUserIfNotExist(username);

            return true;
        }

        public bool addUserPassword(String username, String password)
        {
            using (CredentialManager credMan = new CredentialManager(SettingsManager.getCredentialsPath()))
            {
                credMan.setCredentials(username, password);

                // InvokeTimerNow is called inside the using block, so it runs before the
                // credential manager is disposed.
                Monitor.DelegateMonitor InvokeTimerNow = new Monitor.DelegateMonitor(Monitor.InvokeTimerNow);
                InvokeTimerNow();
            }

            return true;
        }

        public bool enterpriseInstalled()
        {
            Welmelio.Common.LogSystem.Log.Instance.WriteLine(Welmelio.Common.LogSystem.LogLevel.INFORMATION, "Recived IPC about new enterprise install.");
            Monitor.DelegateMonitor InvokeInstall = new Monitor.DelegateMonitor(Monitor.InvokeLoadSettings);
            InvokeInstall();
            return true;
        }
    }
}
