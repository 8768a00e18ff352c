/*
 * Starts the GUI in one of four modes chosen from the command-line flags: an install pass that
 * stores settings or shows a setup dialog and then signals a monitor service, a report dialog, a
 * signal to that service, or the main window. Main prepares settings and a global exception logger
 * before Run parses the arguments. Every window runs through one single-instance application,
 * whose next-instance event brings the main form forward. A crash inside the main window is shown
 * to the user, the form is shut down and the details go to a crash dump file. Run's return value
 * becomes the process exit code.
 */
using System;
using System.Windows.Forms;
using System.ServiceProcess;
using Microsoft.Win32;
using Microsoft.VisualBasic.ApplicationServices;
using Welmelio.UserInterface;
using Welmelio.Common.Settings;

namespace Welmelio
{
    public class Program
    {
        private SingleInstanceApplication app = null;
        /// <summary>
        /// Set only on the main-window path; it stays null on the install, report and service
        /// paths, so the next-instance handler and the final Shutdown do nothing there.
        /// </summary>
        private System.Windows.Forms.Form mainForm = null;


        public Program()
        {
            app = new SingleInstanceApplication();
            // Wired before any Run, so a second launch during any mode reaches
            // OnAppStartupNextInstance, which acts only once mainForm is set.
            app.StartupNextInstance += new StartupNextInstanceEventHandler(this.OnAppStartupNextInstance);
        }

        public int Run(string[] args)
        {
            bool install = false;
            bool hasUpdateMethod = false;
            Common.Settings.AutoUpdaterMethod updateMethod = Common.Settings.AutoUpdaterMethod.Automatic;
            bool showReport = false;
            bool enterpriseSetup = false;
            bool requestPassword = false;
            string enterpriseKey = "";

            // Any argument that starts with -enterpriseKey is logged as the bare flag, so the key
            // value is kept out of the log; e.g. [-install, -enterpriseKey=K] logs
            // "-install,-enterpriseKey".
            Common.LogSystem.Log.Instance.WriteLine(Welmelio.Common.LogSystem.LogLevel.Information, "Starting gui with parameters: " + string.Join(",", Array.ConvertAll(args, a => a.StartsWith("-enterpriseKey") ? "-enterpriseKey" : a)).ToString());

            // Flags match case-sensitively, unknown arguments are ignored, and a repeated flag
            // overwrites the earlier value.
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];

                if (arg == "-install")
                {
                    install = true;
                }
                else if (arg.StartsWith("-enterpriseKey"))
                {
                    // Drops the first 15 characters, the 14-character flag plus one separator, so
                    // "-enterpriseKey=ABC" gives "ABC"; the argument must be at least 15
                    // characters long or Substring throws.
                    enterpriseKey = arg.Substring(15);
                }
                else if ((install == true) && (arg.StartsWith("-updateMethod")))
                {
                    hasUpdateMethod = true;
                    // Same layout as the key: a 13-character flag plus one separator, so
                    // "-updateMethod=Ask" yields "Ask". Any value other than never or ask,
                    // compared case-insensitively and including an empty one, selects Automatic.
                    string method = arg.Substring(14);

                    if (method.ToLowerInvariant() == "never")
                    {
                        updateMethod = Common.Settings.AutoUpdaterMethod.Never;
                    }
                    else if (method.ToLowerInvariant() == "ask")
                    {
                        updateMethod = Common.Settings.AutoUpdaterMethod.Ask;
                    }
                    else
                    {
                        updateMethod = Common.Settings.AutoUpdaterMethod.Automatic;
                    }
                }
                else if (arg == "-showreport")
                {
                    showReport = true;
                }
                else if (arg == "-enterpriseSetup")
                {
                    enterpriseSetup = true;
                }
                else if (arg == "-requestPassword")
                {
                    requestPassword = true;
                }
            }

            // The install path returns before the other flags are checked, so -install wins over
            // -showreport and -enterpriseSetup in the same call.
            if (install == true)
            {
                System.Threading.Thread.Sleep(10000);

                // The update method given on the command line is set before either install path; the
                // path's own save stores it.
                if (hasUpdateMethod)
                {
                    Welmelio.Common.Settings.SettingsManager.AutoUpdaterMethod = updateMethod;
                }

                // A non-empty key means an unattended setup: the enterprise values and the machine
                // name are saved with no window shown.
                if (enterpriseKey.Length > 0)
                {
                    Welmelio.Common.LogSystem.Log.Instance.WriteLine(Common.LogSystem.LogLevel.Information, "doing enterprise settings key");

                    Welmelio.Common.Settings.SettingsManager.EnterpriseKey = enterpriseKey;
                    Welmelio.Common.Settings.SettingsManager.IsEnterprise = true;
                    Welmelio.Common.Settings.SettingsManager.MachineID = System.Environment.MachineName;
                    Welmelio.Common.LogSystem.Log.Instance.WriteLine(Common.LogSystem.LogLevel.Verbose, "from Program.cs");
                    Welmelio.Common.Settings.SettingsManager.Save();
                }
                else
                {
                    Welmelio.Common.LogSystem.Log.Instance.WriteLine(Common.LogSystem.LogLevel.Information, "doing normal setup ");
                    // Without a key, the settings dialog opens in install mode on its license tab.
                    // app.Run blocks until the dialog closes, so the service is signalled only
                    // afterwards.
                    Welmelio.UserInterface.Dialogs.SettingsDialog window = new Welmelio.UserInterface.Dialogs.SettingsDialog(Welmelio.UserInterface.Dialogs.SettingsDialogType.Install, Welmelio.UserInterface.Dialogs.SettingsDialogTab.License);

                    app.Run(window);
                }

                // The service gets custom command 189 only when it is running. A missing service
                // or any other error is ignored, and the install path exits with 0 either way.
                try
                {
                    ServiceController sc = new ServiceController("WelmelioMonitor");
                    sc.Refresh();

                    if (sc.Status == ServiceControllerStatus.Running)
                    {
                        sc.ExecuteCommand(189);
                    }

                    sc.Close();

                }
                catch (Exception)
                {
                }

                return 0;
            }
            
            // Report mode gives exit code 0 only when the dialog closes with OK, and 1 for any
            // other result.
            if (showReport)
            {
                Welmelio.UserInterface.Dialogs.SynchLogDialog window = new Welmelio.UserInterface.Dialogs.SynchLogDialog(true);
                app.Run(window);

                if (window.DialogResult != DialogResult.OK)
                {
                    return 1;
                }

                return 0;
            }
            
            if (enterpriseSetup)
            {
                // Unlike the install path, this sends command 188 without a status check; a
                // failure, such as a stopped or missing service, gives exit code 1.
                try
                {
                    ServiceController sc = new ServiceController("WelmelioMonitor");
                    sc.ExecuteCommand(188);
                }
                catch (Exception ex)
                {
                    Welmelio.Common.LogSystem.Log.Instance.WriteLine(Common.LogSystem.LogLevel.Warning, "Kunde inte skicka kommandot till övervakningstjänsten: " + ex.Message);
                    return 1;
                }

                return 0;
            }

            // Reset before the try so the catch can tell whether MainUI was built; if its
            // constructor throws, mainForm stays null and no Shutdown is attempted.
            this.mainForm = null;

            try
            {
                this.mainForm = new MainUI();
                app.Run(this.mainForm);
            }
            catch (Exception e)
            {
                // The message is shown first. The form is then shut down and the field cleared, so
                // the Shutdown after the catch does not run a second time.
                MessageBox.Show("Ett allvarlig fel inträffade och SymeVel måste stängas:" +
                                System.Environment.NewLine + e.Message, "Allvarligt fel",
                                MessageBoxButtons.OK);
                if (this.mainForm != null)
                {
                    ((MainUI)this.mainForm).Shutdown();
                    this.mainForm = null;
                }

                string crashDumppath = Common.Settings.SettingsManager.DataPath + "\\LBGUI_CrashDump.txt";

                System.IO.FileStream fs = null;

                if (System.IO.File.Exists(crashDumppath))
                {
                    fs = System.IO.File.OpenWrite(crashDumppath);
                }
                else
                {
                    fs = System.IO.File.Create(crashDumppath);
                }

                if (fs != null)
                {
                    // Dump layout, written as UTF-8 from the start of the file: local timestamp,
                    // exception type, message, then the inner exception and stack trace when
                    // present, each ending in CRLF.
                    byte[] bytes = null;
                    bytes = System.Text.Encoding.UTF8.GetBytes(DateTime.Now.ToString() + ": \r\n");
                    fs.Write(bytes, 0, bytes.Length);

                    bytes = System.Text.Encoding.UTF8.GetBytes("Exception: " + e.GetType().ToString() + "\r\n");
                    fs.Write(bytes, 0, bytes.Length);

                    bytes = System.Text.Encoding.UTF8.GetBytes("Message: \r\n" + e.Message + "\r\n");
                    fs.Write(bytes, 0, bytes.Length);

                    if (e.InnerException != null)
                    {
                        // The inner exception goes through its ToString, which includes its type,
                        // message and stack trace in one block.
                        bytes = System.Text.Encoding.UTF8.GetBytes("Inner: \r\n" + e.InnerException + "\r\n");
                        fs.Write(bytes, 0, bytes.Length);
                    }

                    if (e.StackTrace != null)
                    {
                        bytes = System.Text.Encoding.UTF8.GetBytes("Stack trace: \r\n" + e.StackTrace + "\r\n");
                        fs.Write(bytes, 0, bytes.Length);
                    }

                    fs.Close();
                    fs.Dispose();
                }

            }

            // Reached after the main window closes normally; this path returns 0 even after a
            // crash.
            if (this.mainForm != null)
            {
                ((MainUI)this.mainForm).Shutdown();
            }

            return 0;
        }

        /// <summary>
        /// WinForms needs a single-threaded apartment on the UI thread, and this attribute gives
        /// one to the main thread.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            // Init runs before anything reads SettingsManager, including the DataPath used by the
            // XML step. The exception logger is attached before any window exists.
            Welmelio.Common.Settings.SettingsManager.Init();
            AppDomain.CurrentDomain.UnhandledException += new System.UnhandledExceptionEventHandler(MyHandler);
            Program.CreateNewXMLElementSettings();
            Program prog = new Program();
            return prog.Run(args);
        }

        /// <summary>
        /// Raised in the running instance when the program is launched again. It restores a
        /// minimized main window and activates it, and does nothing while mainForm is null.
        /// </summary>
        private void OnAppStartupNextInstance(object sender, StartupNextInstanceEventArgs e) 
        {
            if (this.mainForm != null)
            {
                if (this.mainForm.WindowState == FormWindowState.Minimized)
                {
                    this.mainForm.WindowState = FormWindowState.Normal;
                }
            
                this.mainForm.Activate();
            }
        }

        /// <summary>
        /// Only logs the message at Critical level; handling this event does not keep the process
        /// from terminating.
        /// </summary>
        static void MyHandler(object sender, System.UnhandledExceptionEventArgs args)
        {
            Exception e = (Exception) args.ExceptionObject;
            Welmelio.Common.LogSystem.Log.Instance.WriteLine(Welmelio.Common.LogSystem.LogLevel.Critical, "SymeVel|Caught global exception: " + e.Message);
        }

        /// <summary>
        /// Makes sure MainSettings.xml under DataPath holds a BackupStartTime element.
        /// Random.Next(3, 6) excludes its upper bound, so a new value is 3, 4 or 5. An existing
        /// value is left as it is and only logged. Any failure, such as a malformed file making
        /// Load throw, is logged at Critical level and startup goes on.
        /// </summary>
        static void CreateNewXMLElementSettings()
        {
            try
            {

                System.Xml.XmlDocument xmldoc = new System.Xml.XmlDocument();
                bool doesSettingsFileExists = System.IO.File.Exists(Welmelio.Common.Settings.SettingsManager.DataPath + "MainSettings.xml");
                if (doesSettingsFileExists == true)
                {
                    xmldoc.Load(Welmelio.Common.Settings.SettingsManager.DataPath + "MainSettings.xml");

                    if (xmldoc == null)
                    {
                        int randomHours = 0;
                        Random random = new Random();
                        randomHours = random.Next(3, 6);

                        xmldoc.LoadXml("<settings><BackupStartTime>" + Convert.ToString(randomHours) + "</BackupStartTime></settings>");
                        System.Xml.XmlTextWriter writer = new System.Xml.XmlTextWriter(Welmelio.Common.Settings.SettingsManager.DataPath + "MainSettings.xml", null);

                        writer.Formatting = System.Xml.Formatting.Indented;
                        xmldoc.Save(writer);
                        writer.Close();
                    }
                    else
                    {
                        System.Xml.XmlNode parentNode;
                        parentNode = xmldoc.DocumentElement;

                        System.Xml.XmlNode childNode;

                        // The XPath //BackupStartTime matches the element at any depth, while a
                        // missing one is appended directly under the root element.
                        childNode = xmldoc.SelectSingleNode("//BackupStartTime");

                        if (childNode == null)
                        {
                            childNode = xmldoc.CreateElement("BackupStartTime");
                            int randomHours = 0;
                            Random random = new Random();
                            randomHours = random.Next(3, 6);
                            childNode.InnerText = Convert.ToString(randomHours);
                            parentNode.AppendChild(childNode);
                            xmldoc.Save(Welmelio.Common.Settings.SettingsManager.DataPath + "MainSettings.xml");
                        }
                        else
                        {
                            Welmelio.Common.LogSystem.Log.Instance.WriteLine(Common.LogSystem.LogLevel.Verbose, "Backup Startup time is - " + childNode.InnerText);
                        }

                    }
                }
                else
                {

                    // When no file exists, a new document is written with a settings root that
                    // holds only BackupStartTime, indented. A null encoding makes XmlTextWriter
                    // write UTF-8.
                    Random random = new Random();
                    int randomHours = 0;
                    randomHours = random.Next(3, 6);
                    xmldoc.LoadXml("<settings><BackupStartTime>" + Convert.ToString(randomHours) + "</BackupStartTime></settings>");
                    System.Xml.XmlTextWriter writer = new System.Xml.XmlTextWriter(Welmelio.Common.Settings.SettingsManager.DataPath + "MainSettings.xml", null);

                    writer.Formatting = System.Xml.Formatting.Indented;
                    xmldoc.Save(writer);
                    writer.Close();

                }

            }
            catch (Exception ee)
            {
                Welmelio.Common.LogSystem.Log.Instance.WriteLine(Common.LogSystem.LogLevel.Critical, ee.Message);
            }
        }


    }
}
