using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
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

        [Fact]
        public void NewReportAndUpdateSignalSetWhatTheBalloonOpens()
        {
            SettingsManager.Init();
            string reports = SettingsManager.DataPath + "SynchReports.xml";
            byte[] kept = File.Exists(reports) ? File.ReadAllBytes(reports) : null;
            FieldInfo tip = typeof(NotifierGUI).GetField("tipState", BindingFlags.NonPublic | BindingFlags.Instance);
            using (NotifierGUI gui = new NotifierGUI(false))
            {
                try
                {
                    SynchReportManager.Instance.AddReport(SynchReportManager.Instance.CreateReport());
                    SynchReportManager.Instance.SaveToXml();
                    Assert.True(SpinWait.SpinUntil(() => (BalloonTipState)tip.GetValue(gui) == BalloonTipState.ShowReport, 10000));
                    using (RestartWrapper wrapper = new RestartWrapper())
                        wrapper.SignalUpdateAvailable();
                    Assert.True(SpinWait.SpinUntil(() => (BalloonTipState)tip.GetValue(gui) == BalloonTipState.ShowUpdate, 10000));
                }
                finally
                {
                    if (kept != null) File.WriteAllBytes(reports, kept);
                    else File.Delete(reports);
                    File.WriteAllText(SettingsManager.DataPath + "lbupdateripc.dat", "IPC");
                }
            }
        }
    }
}
