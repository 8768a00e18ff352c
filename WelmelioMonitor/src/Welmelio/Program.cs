/*
 * Entry point of the monitor. It reads command-line options and either manages the WelmelioMonitor
 * Windows service or runs Monitor. -install, -uninstall and -stop act on the service right away
 * and return from Main. Otherwise the gathered flags are copied onto a new Monitor, which runs
 * under the Service Control Manager or, with -cl, is started directly. An exception that escapes
 * the try block is written to a crash-dump text file under SettingsManager.DataPath. Unhandled
 * exceptions from anywhere else, including SettingsManager.Init, go to MyHandler.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Configuration.Install;
using System.Reflection;
using System.ServiceProcess;
using System.Collections;
using System.Windows.Forms;
using System.Threading;
using Welmelio.Common;
using System.IO;
using Welmelio.Common.Settings;
using Welmelio.Common.LogSystem;

namespace Welmelio
{
    class Program
    {
        static void Main(string[] args)
        {
            // These flags are only collected during the argument loop and applied after it, so
            // their order on the command line does not matter. They have no effect on runs that
            // reach -install, -uninstall or -stop, because those return from Main.
            bool cl = false;
            bool runDebug = false;
            bool simulate = false;
            string onlyModule = string.Empty;

            #region Mono
            // The handler is registered before SettingsManager.Init, which sits outside the try
            // block below. An exception thrown by Init therefore reaches MyHandler rather than the
            // crash dump.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(MyHandler);

            SettingsManager.Init();

            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    string currentArg = args[i];

                    if (currentArg == "-cl")
                    {
                        // Run on command line
                        cl = true;
                    }
                    else if (currentArg == "-debug")
                    {
                        // Run with debug
                        runDebug = true;
                    }
                    else if (currentArg == "-simulate")
                    {
                        // Run in simulation mode
                        simulate = true;
                    }
                    else if (currentArg == "-onlymodule")
                    {
                        // Run only specified module and exit afterwards
                        onlyModule = args[i + 1];

                        i++;
                    }
                    else if (currentArg == "-install")
                    {
                        // Install the service

                        try
                        {
                            // Set by the Committed handler below. The polling loop waits on it
                            // once a second. If Install throws instead, control goes to the catch,
                            // which shows the error.
                            bool installComplete = false;

                            TransactedInstaller transactedInstaller1 = new TransactedInstaller();
                            MonitorInstaller projectInstaller1 = new MonitorInstaller();

                            transactedInstaller1.Installers.Add(projectInstaller1);

                            // The /assemblypath parameter points the installer at this executable,
                            // so the installed service runs the same file that was used for
                            // installation.
                            InstallContext context = new InstallContext("", new string[] { String.Format("/assemblypath={0}", Assembly.GetExecutingAssembly().Location) });
                            transactedInstaller1.Context = context;
                            transactedInstaller1.Committed += new InstallEventHandler(
                                delegate(Object sender, InstallEventArgs eventArgs)
                                {
                                    installComplete = true;
                                }
                                );

                            // Install and start the service
                            transactedInstaller1.Install(new Hashtable());

                            while (!installComplete)
                            {
                                Thread.Sleep(1000);
                            }

                            System.Console.WriteLine("Starting WelmelioMonitor service");

                            ServiceController mService = new ServiceController("WelmelioMonitor");

                            // The service is started only from the Stopped state. A service that
                            // is already running or changing state is left alone.
                            if (mService.Status == ServiceControllerStatus.Stopped)
                            {
                                mService.Start();
                            }

                            mService.Close();
                        }
                        catch (Exception ex)
                        {
                            Log.Instance.WriteLine(LogLevel.ERROR, "Fel vid installation: " + ex.Message);
                            System.Windows.Forms.MessageBox.Show("Ett fel uppstod när WelmelioMonitor skulle installera", "Installationsfel", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }

                        // Installing always ends the program, whether it succeeded or not.
                        return;
                    }
                    else if (currentArg == "-uninstall")
                    {
                        // Remove the service
                        try
                        {
                            ServiceController mService = new ServiceController("WelmelioMonitor");

                            // Only stop the service if it is running
                            if (mService.Status == ServiceControllerStatus.Running)
                            {
                                mService.Stop();

                                try
                                {
                                    mService.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 30));
                                }
                                catch (System.ServiceProcess.TimeoutException ex)
                                {
                                }
                            }

                            mService.Close();

                            TransactedInstaller transactedInstaller1 = new TransactedInstaller();
                            MonitorInstaller projectInstaller1 = new MonitorInstaller();

                            transactedInstaller1.Installers.Add(projectInstaller1);

                            InstallContext context = new InstallContext("", new string[] { String.Format("/assemblypath={0}", Assembly.GetExecutingAssembly().Location) });
                            transactedInstaller1.Context = context;

                            // Uninstall the service
                            transactedInstaller1.Uninstall(null);
                        }
                        catch (Exception ex)
                        {
                            Log.Instance.WriteLine(LogLevel.ERROR, "Fel vid avinstallation: " + ex.Message);
                            System.Windows.Forms.MessageBox.Show("Ett fel uppstod när WelmelioMonitor skulle avinstallera", "Avinstallationsfel", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }

                        // Uninstalling always ends the program, whether it succeeded or not.
                        return;
                    }
                    else if (currentArg == "-stop")
                    {
                        // Abort the service if running
                        try
                        {
                            ServiceController mService = new ServiceController("WelmelioMonitor");

                            // Only stop the service if it is running
                            if (mService.Status == ServiceControllerStatus.Running)
                            {
                                mService.Stop();

                                try
                                {
                                    mService.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 30));
                                }
                                catch (System.ServiceProcess.TimeoutException ex)
                                {
                                }
                            }

                            mService.Close();

                            Console.WriteLine("WelmelioMonitor är nu stannad");
                        }
                        catch (Exception ex)
                        {
                            Log.Instance.WriteLine(Welmelio.Common.LogSystem.LogLevel.CRITICAL, "Kunde inte stanna WelmelioMonitor", ex);
                            MessageBox.Show("Ett fel uppstod när WelmelioMonitor skulle avslutas", "Felmeddelande", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }

                        return;
                    }
                }

                // Without -cl, Monitor is handed to ServiceBase.Run, which blocks while the
                // service runs. SingleModule is not set in this branch, so -onlymodule has effect
                // only together with -cl.
                if (!cl)
                {
                    Monitor tempService = new Monitor();

                    tempService.CommandLine = cl;
                    tempService.RunDebug = runDebug;
                    tempService.Simulate = simulate;

                    ServiceBase[] ServicesToRun;
                    ServicesToRun = new ServiceBase[] { tempService };
                    ServiceBase.Run(ServicesToRun);
                }
                else
                {
                    Monitor tempService = new Monitor();

                    tempService.CommandLine = cl;
                    tempService.RunDebug = runDebug;
                    tempService.Simulate = simulate;
                    tempService.SingleModule = onlyModule;

                    // In command-line mode Monitor.Start is called directly on this thread instead
                    // of going through the Service Control Manager.
                    tempService.Start();
                }
            }
            catch (Exception ex)
            {
                // The crash dump is built by appending a backslash and a fixed file name to
                // DataPath. It records the local time, the exception type, the message, and then
                // the inner exception and stack trace when present. Each part is encoded as UTF-8
                // with CRLF line endings.
                String CrashDumpPath = SettingsManager.DataPath + "\\LBMON_CrashDump.txt";
                FileStream fileStream = null;

                // An existing dump file is opened for writing, and a missing one is created.
                if (File.Exists(CrashDumpPath))
                {
                    fileStream = File.OpenWrite(CrashDumpPath);
                }
                else
                {
                    fileStream = File.Create(CrashDumpPath);
                }

                if (fileStream != null)
                {
                    byte[] messageBytes = null;

                    messageBytes = System.Text.Encoding.UTF8.GetBytes(DateTime.Now.ToString() + ": \r\n");
                    fileStream.Write(messageBytes, 0, messageBytes.Length);
                    messageBytes = System.Text.Encoding.UTF8.GetBytes("Exception: " + ex.GetType().ToString() + "\r\n");
                    fileStream.Write(messageBytes, 0, messageBytes.Length);
                    messageBytes = System.Text.Encoding.UTF8.GetBytes("Message: \r\n" + ex.Message + "\r\n");
                    fileStream.Write(messageBytes, 0, messageBytes.Length);

                    if (ex.InnerException != null)
                    {
                        messageBytes = System.Text.Encoding.UTF8.GetBytes("Inner: \r\n" + ex.InnerException + "\r\n");
                        fileStream.Write(messageBytes, 0, messageBytes.Length);
                    }

                    if (ex.StackTrace != null)
                    {
                        messageBytes = System.Text.Encoding.UTF8.GetBytes("Stack trace: \r\n" + ex.StackTrace + "\r\n");
                        fileStream.Write(messageBytes, 0, messageBytes.Length);
                    }

                    fileStream.Close();
                    fileStream.Dispose();
                }
            }
            #endregion

        }

        static void MyHandler(object sender, UnhandledExceptionEventArgs args)
        {
            // The cast assumes ExceptionObject is an Exception. Only the message is logged, at
            // CRITICAL level; no stack trace is written here.
            Exception e = (Exception)args.ExceptionObject;

            Log.Instance.WriteLine(LogLevel.CRITICAL, "WelmelioGUI|Caught global exception: " + e.Message);
        }
    }
}
