using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using SolleNix;
using Welmelio.Common.Report;
using Welmelio.Common.Settings;
using WelmelioNotifier;
using Xunit;

namespace Notifier.Tests
{
    public class NotifierTests
    {
        [Fact]
        public void SizeIsShownInLargestUnitAndAgainstLimit()
        {
            CultureInfo was = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("sv-SE");
            try
            {
                Assert.Equal("1,0 Gb", (1L << 30).GetSize());
                Assert.Equal("512,0 Mb (50 %)", (1L << 29).GetSize(1L << 30));
                Assert.Equal("200,0 b", 200L.GetSize(0));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = was;
            }
        }

        private static object Field(NotifierGUI gui, string name)
        {
            return typeof(NotifierGUI).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(gui);
        }

        private static bool Until(Func<bool> done)
        {
            return SpinWait.SpinUntil(() => { Application.DoEvents(); return done(); }, 10000);
        }

        [Fact]
        public void ReportUpdateSignalAndKillFileReachTheNotifier()
        {
            // What the test touches under DataPath is put back as it was found.
            string[] files = { "Settings.xml", "SynchReports.xml", "lbupdateripc.dat", "lbipc.dat" };
            byte[][] kept = Array.ConvertAll(files, f => File.Exists(SettingsManager.DataPath + f) ? File.ReadAllBytes(SettingsManager.DataPath + f) : null);
            SettingsManager.Init();
            using (NotifierGUI gui = new NotifierGUI(false))
            {
                // With its handle made, the form takes the watchers' events on this thread.
                IntPtr handle = gui.Handle;
                try
                {
                    SynchReportManager.Instance.AddReport(SynchReportManager.Instance.CreateReport());
                    SynchReportManager.Instance.SaveToXml();
                    Assert.True(Until(() => (BalloonTipState)Field(gui, "tipState") == BalloonTipState.ShowReport));
                    using (RestartWrapper wrapper = new RestartWrapper())
                        wrapper.SignalUpdateAvailable();
                    Assert.True(Until(() => (BalloonTipState)Field(gui, "tipState") == BalloonTipState.ShowUpdate));
                    File.WriteAllText(SettingsManager.DataPath + "lbipc.dat", "stop");
                    Assert.True(Until(() => !((NotifyIcon)Field(gui, "notifyIcon")).Visible));
                }
                finally
                {
                    // The form leaves its watchers running; stopped so that putting the files back
                    // reaches no disposed form.
                    ((FileSystemWatcher)Field(gui, "fileWatcher")).EnableRaisingEvents = false;
                    ((FileSystemWatcher)Field(gui, "killWatcher")).EnableRaisingEvents = false;
                    ((RestartWrapper)Field(gui, "restartWrapper")).Dispose();
                    for (int i = 0; i < files.Length; i++)
                    {
                        if (kept[i] != null) File.WriteAllBytes(SettingsManager.DataPath + files[i], kept[i]);
                        else File.Delete(SettingsManager.DataPath + files[i]);
                    }
                }
            }
        }
    }
}
