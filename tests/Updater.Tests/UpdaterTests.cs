/*
 * Runs the updater executable and its restart helper under mono against a local HttpListener. The
 * listener serves a one-component update.xml and the bytes of the file it names. Test programs are
 * compiled on the spot with a chosen file version, and all they do is create a marker file, which
 * shows which version ran. The Windows step that starts the helper from its .bat is done by a
 * task: it waits for the .bat and starts the helper itself. The updater's result is read as the
 * text of lbupdateripc.dat.
 */
using System;
using System.CodeDom.Compiler;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Common.Tests;
using Microsoft.CSharp;
using Microsoft.Win32;
using Welmelio.Common.Settings;
using Xunit;

namespace Updater.Tests
{
    public class UpdaterTests
    {
        private static readonly string Bin = Path.GetDirectoryName(typeof(BelroVo.Updater).Assembly.Location) + "/";

        private static Process Mono(string arguments, bool keepInput = false)
        {
            // Standard input is redirected and, unless keepInput is set, closed at once; the first
            // test keeps it open so it can send a line later.
            ProcessStartInfo info = new ProcessStartInfo("mono", arguments) { UseShellExecute = false, RedirectStandardInput = true };
            Process process = Process.Start(info);
            if (!keepInput) process.StandardInput.Close();
            return process;
        }

        private static string Ipc()
        {
            return File.ReadAllText(SettingsManager.DataPath + "lbupdateripc.dat").Trim();
        }

        /// <summary>
        /// Serves update.xml with one component of one Linux file, and that file's bytes, at the
        /// updater's UpdateAddress.
        /// </summary>
        private static HttpListener Serve(string component, string version, string fileName, byte[] file)
        {
            HttpListener server = new HttpListener();
            // Listens at the UpdateAddress read from the updater's own configuration, so the
            // updater reaches this listener.
            server.Prefixes.Add(ConfigurationManager.OpenExeConfiguration(Bin + "BelroVo.exe").AppSettings.Settings["UpdateAddress"].Value);
            server.Start();
            new Thread(() =>
            {
                while (server.IsListening)
                {
                    HttpListenerContext context;
                    // GetContext throws once the listener is disposed at the end of the test's
                    // using block, which ends this thread.
                    try { context = server.GetContext(); } catch (Exception) { return; }
                    // Any path other than update.xml gets the file's bytes, and the size attribute
                    // equals their length.
                    byte[] body = context.Request.Url.AbsolutePath.EndsWith("update.xml")
                        ? System.Text.Encoding.UTF8.GetBytes("<updates><component name=\"" + component + "\" version=\"" + version + "\"><files type=\"Linux\"><file size=\"" + file.Length + "\" arch=\"Any\">" + fileName + "</file></files></component></updates>")
                        : file;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            }).Start();
            return server;
        }

        private static byte[] Program(string fileVersion, string marker)
        {
            string path = Path.GetTempFileName() + ".exe";
            CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(
                new CompilerParameters { GenerateExecutable = true, OutputAssembly = path },
                "[assembly: System.Reflection.AssemblyFileVersion(\"" + fileVersion + "\")] class P { static void Main() { System.IO.File.WriteAllText(@\"" + marker + "\", \"\"); } }");
            Assert.Empty(results.Errors);
            byte[] bytes = File.ReadAllBytes(path);
            File.Delete(path);
            return bytes;
        }

        [Fact]
        public void CheckReplacesTheFileThroughItsHelperAndStartsItOnce()
        {
            string install = Path.Combine(Path.GetTempPath(), "update" + Guid.NewGuid()) + "/";
            string work = SettingsManager.TempPath + "BelroVo/";
            Directory.CreateDirectory(install);
            File.Copy(Bin + "SolleNix.exe", install + "SolleNix.exe");
            File.WriteAllBytes(install + "Tool.exe", Program("1.0.0.0", install + "old"));
            byte[] tool = Program("2.0.0.0", install + "started");
            // A leftover .bat would let the task start the helper before the updater has written a
            // new one.
            File.Delete(work + "lbr_Tool.exe_wrapper.bat");
            RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\Pelsavel\Welmelio");
            // Kept so that the finally block restores the original InstallPath, or deletes it if
            // there was none.
            object oldInstallPath = key.GetValue("InstallPath");
            key.SetValue("InstallPath", install);
            key.Flush();
            Process helper = null;
            try
            {
                using (new KeptFile("Settings.xml"))
                using (new KeptFile("lbupdateripc.dat"))
                using (HttpListener server = Serve("Tool", "2.0", "Tool.exe", tool))
                {
                    SettingsManager.AutoUpdaterMethod = AutoUpdaterMethod.AutoUpdate;
                    SettingsManager.Save();
                    // Windows' part: the helper starts as soon as its .bat is written, and the .bat
                    // deletes itself once the helper has ended.
                    Task<Process> started = Task.Run(() =>
                    {
                        while (!File.Exists(work + "lbr_Tool.exe_wrapper.bat")) Thread.Sleep(5);
                        // The same arguments the .bat passes: wait, replace Tool.exe with the new
                        // file, then start it.
                        return Mono(work + "lbr_Tool.exe /delay=10 /replace=Tool.exe /exec=Tool.exe");
                    });
                    // Input kept open: the updater is ended below by a line on its standard input.
                    Process updater = Mono(Bin + "BelroVo.exe -cl", true);
                    Assert.True(started.Wait(30000));
                    helper = started.Result;
                    Assert.True(helper.WaitForExit(40000));
                    // Deleted here to play the .bat removing itself once the helper has ended.
                    File.Delete(work + "lbr_Tool.exe_wrapper.bat");
                    Thread.Sleep(1000);
                    Assert.Equal(tool, File.ReadAllBytes(install + "Tool.exe"));
                    Assert.True(File.Exists(install + "started"));

                    updater.StandardInput.WriteLine();
                    updater.StandardInput.Close();
                    Assert.True(updater.WaitForExit(30000));
                    // The updater must not have written a new .bat for the file it just replaced.
                    Assert.False(File.Exists(work + "lbr_Tool.exe_wrapper.bat"));
                }
            }
            finally
            {
                if (helper != null && !helper.HasExited) helper.Kill();
                if (oldInstallPath == null) key.DeleteValue("InstallPath");
                else key.SetValue("InstallPath", oldInstallPath);
                key.Flush();
            }
            Directory.Delete(install, true);
        }

        [Fact]
        public void UpdaterAndHelperTakeOverALeftLockAndWaitIdleForTheirSignal()
        {
            RestartWrapperChecks.Check(typeof(SolleNix.RestartWrapper));
            // The same check, run on the RestartWrapper this test references and on the copy
            // inside the helper executable loaded from disk.
            RestartWrapperChecks.Check(System.Reflection.Assembly.LoadFrom(Bin + "SolleNix.exe").GetType("SolleNix.RestartWrapper"));
        }

        [Theory]
        [InlineData(AutoUpdaterMethod.AskMeFirst, "9.0", "Update available")]
        [InlineData(AutoUpdaterMethod.AutoUpdate, "1.0", "IPC")]
        [InlineData(AutoUpdaterMethod.NeverUpdate, "9.0", "IPC")]
        public void UpdaterFollowsTheUpdateMethod(AutoUpdaterMethod method, string version, string signal)
        {
            string wrapperBat = SettingsManager.TempPath + "BelroVo/lbr_SolleNix.exe_wrapper.bat";
            using (new KeptFile("Settings.xml"))
            using (new KeptFile("lbupdateripc.dat"))
            using (Serve("SolleNix", version, "SolleNix.exe", File.ReadAllBytes(Bin + "SolleNix.exe")))
            {
                File.Delete(wrapperBat);
                // Seeded with IPC, so expecting "IPC" means the updater left the file alone.
                File.WriteAllText(SettingsManager.DataPath + "lbupdateripc.dat", "IPC");
                SettingsManager.AutoUpdaterMethod = method;
                SettingsManager.Save();

                Process updater = Mono(Bin + "BelroVo.exe -cl");
                Assert.True(updater.WaitForExit(30000));

                Assert.Equal(signal, Ipc());
                // No case may create a .bat for the helper.
                Assert.False(File.Exists(wrapperBat));
            }
        }
    }
}
