using System;
using System.Windows.Forms;
using Welmelio.Common.Settings;

namespace WelmelioNotifier
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            // Init makes the settings watcher, without which SettingChanged never fires.
            SettingsManager.Init();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new NotifierGUI(false));
        }
    }
}
