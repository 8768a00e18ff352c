using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using Common.Tests;
using Microsoft.Win32;
using SolleNix;
using Welmelio.Common.Settings;
using Xunit;

namespace Updater.Tests
{
    public class UpdaterTests
    {
        private static readonly string Bin = Path.GetDirectoryName(typeof(BelroVo.Updater).Assembly.Location) + "/";

        private static Process Mono(string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", arguments) { UseShellExecute = false, RedirectStandardInput = true };
            Process process = Process.Start(info);
            process.StandardInput.Close();
            return process;
        }

        private static string Ipc()
        {
            return File.ReadAllText(SettingsManager.DataPath + "lbupdateripc.dat").Trim();
        }

        [Fact]
        public void RestarterWaitsForGoAheadThenReplacesAndStarts()
        {
            string root = Path.Combine(Path.GetTempPath(), "restart" + Guid.NewGuid()) + "/";
            Directory.CreateDirectory(root + "install");
            Directory.CreateDirectory(root + "work");
            File.WriteAllText(root + "install/target.txt", "gammal");
            File.WriteAllText(root + "work/target.txt", "ny");
            File.WriteAllText(root + "install/start.sh", "#!/bin/sh\ntouch " + root + "started\n");
            Process.Start("chmod", "+x " + root + "install/start.sh").WaitForExit();
            File.Copy(Bin + "SolleNix.exe", root + "work/lbr_x.exe");
            RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\Pelsavel\Welmelio");
            object oldInstallPath = key.GetValue("InstallPath");
            key.SetValue("InstallPath", root + "install");
            key.Flush();
            try
            {
            using (new KeptFile("lbupdateripc.dat"))
            using (RestartWrapper wrapper = new RestartWrapper())
            {
                Process restarter = Mono(root + "work/lbr_x.exe /delay=1 /replace=target.txt /exec=start.sh");
                Thread.Sleep(3000);
                Assert.Equal("gammal", File.ReadAllText(root + "install/target.txt"));

                wrapper.SignalStart();
                Assert.True(restarter.WaitForExit(20000));
                Thread.Sleep(500);
                Assert.Equal("ny", File.ReadAllText(root + "install/target.txt"));
                Assert.True(File.Exists(root + "started"));
            }
            }
            finally
            {
                if (oldInstallPath == null) key.DeleteValue("InstallPath");
                else key.SetValue("InstallPath", oldInstallPath);
                key.Flush();
            }
            Directory.Delete(root, true);
        }

        [Theory]
        [InlineData(AutoUpdaterMethod.AskMeFirst, "9.0", "Update available")]
        [InlineData(AutoUpdaterMethod.AutoUpdate, "9.0", "Go ahead")]
        [InlineData(AutoUpdaterMethod.AutoUpdate, "1.0", "IPC")]
        [InlineData(AutoUpdaterMethod.NeverUpdate, "9.0", "IPC")]
        public void UpdaterFollowsTheUpdateMethod(AutoUpdaterMethod method, string version, string signal)
        {
            string address = ConfigurationManager.OpenExeConfiguration(Bin + "BelroVo.exe").AppSettings.Settings["UpdateAddress"].Value;
            string wrapperBat = SettingsManager.TempPath + "BelroVo/lbr_SolleNix.exe_wrapper.bat";
            using (new KeptFile("Settings.xml"))
            using (new KeptFile("lbupdateripc.dat"))
            using (HttpListener server = new HttpListener())
            {
                File.Delete(wrapperBat);
                File.WriteAllText(SettingsManager.DataPath + "lbupdateripc.dat", "IPC");
                SettingsManager.AutoUpdaterMethod = method;
                SettingsManager.Save();
                server.Prefixes.Add(address);
                server.Start();
                byte[] file = File.ReadAllBytes(Bin + "SolleNix.exe");
                new Thread(() =>
                {
                    while (server.IsListening)
                    {
                        HttpListenerContext context;
                        try { context = server.GetContext(); } catch (Exception) { return; }
                        byte[] body = context.Request.Url.AbsolutePath.EndsWith("update.xml")
                            ? System.Text.Encoding.UTF8.GetBytes("<updates><component name=\"SolleNix\" version=\"" + version + "\"><files type=\"Linux\"><file size=\"" + file.Length + "\" arch=\"Any\" restart=\"true\">SolleNix.exe</file></files></component></updates>")
                            : file;
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                }).Start();

                Process updater = Mono(Bin + "BelroVo.exe -cl");
                Assert.True(updater.WaitForExit(30000));
                server.Stop();

                Assert.Equal(signal, Ipc());
                Assert.Equal(signal == "Go ahead", File.Exists(wrapperBat));
            }
        }
    }
}
