/*
 * Checks when PluginManager loads the add-on module with the given GUID, depending on whether the
 * login server answers and whether the plug-in file is intact. Each test first points
 * SettingsManager at the Plugins folder beside the common library and at the server from
 * WELMELIO_TEST_SERVER, and marks the module paid through SetPaidPlugin. It then reloads both GUI
 * and monitor plug-ins after every change and checks the loaded GUID lists. Settings.xml and the
 * module's XML are kept through KeptFile, and the in-memory login server and plug-in path are
 * reset in finally.
 */
using System;
using System.IO;
using System.Net;
using Welmelio.Common.PluginSystem;
using Welmelio.Common.Settings;
using Xunit;

namespace Common.Tests
{
    public class PluginManagerTests
    {
        [Fact]
        public void AddOnModuleLoadsAgainWhenItIsActiveAgain()
        {
            string server = Environment.GetEnvironmentVariable("WELMELIO_TEST_SERVER");
            Assert.False(string.IsNullOrEmpty(server), "WELMELIO_TEST_SERVER saknas");
            Guid sql = new Guid("{16a6c13c-6841-4d8b-a19f-b367fec402be}");
            string loginServer = SettingsManager.LoginServer, pluginPath = SettingsManager.PluginPath;
            using (new KeptFile("Settings.xml"))
            using (new KeptFile("Plugins/mssqlexpressplugin.xml"))
            {
                try
                {
                    SettingsManager.PluginPath = Path.GetDirectoryName(typeof(SettingsManager).Assembly.Location) + "/Plugins/";
                    SettingsManager.LoginServer = server;
                    SetPaidPlugin(server, sql);
                    PluginManager.ReloadGUIPlugins();
                    PluginManager.ReloadMonitorPlugins();
                    Assert.Contains(sql, PluginManager.GetGUIPluginGuids());
                    Assert.Contains(sql, PluginManager.GetMonitorPluginGuids());

                    // No server answers: only the core module is active, and the add-on is let go.
                    SettingsManager.LoginServer = "127.0.0.1:1";
                    PluginManager.ReloadGUIPlugins();
                    PluginManager.ReloadMonitorPlugins();
                    Assert.DoesNotContain(sql, PluginManager.GetGUIPluginGuids());
                    Assert.DoesNotContain(sql, PluginManager.GetMonitorPluginGuids());

                    // With the server back, the reload picks up the add-on again, without any
                    // other change.
                    SettingsManager.LoginServer = server;
                    PluginManager.ReloadGUIPlugins();
                    PluginManager.ReloadMonitorPlugins();
                    Assert.Contains(sql, PluginManager.GetGUIPluginGuids());
                    Assert.Contains(sql, PluginManager.GetMonitorPluginGuids());
                }
                finally
                {
                    SettingsManager.LoginServer = loginServer;
                    SettingsManager.PluginPath = pluginPath;
                }
            }
        }

        [Fact]
        public void PluginChangedAfterSigningIsNotLoaded()
        {
            string server = Environment.GetEnvironmentVariable("WELMELIO_TEST_SERVER");
            Assert.False(string.IsNullOrEmpty(server), "WELMELIO_TEST_SERVER saknas");
            Guid sql = new Guid("{16a6c13c-6841-4d8b-a19f-b367fec402be}");
            string loginServer = SettingsManager.LoginServer, pluginPath = SettingsManager.PluginPath;
            string plugins = Path.GetDirectoryName(typeof(SettingsManager).Assembly.Location) + "/Plugins/";
            // The altered copy goes in its own random folder, so the real Plugins folder stays
            // intact for the final reload.
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()) + "/";
            Directory.CreateDirectory(folder);
            using (new KeptFile("Settings.xml"))
            using (new KeptFile("Plugins/mssqlexpressplugin.xml"))
            {
                try
                {
                    // The add-on module is paid, and let go while no server answers.
                    SetPaidPlugin(server, sql);
                    SettingsManager.PluginPath = plugins;
                    SettingsManager.LoginServer = "127.0.0.1:1";
                    PluginManager.ReloadGUIPlugins();
                    // The add-on is let go first, so the next reload has to load it afresh from
                    // the altered copy.
                    PluginManager.ReloadMonitorPlugins();

                    // The build-signed plug-in with one letter of its DOS stub text changed.
                    byte[] dll = File.ReadAllBytes(plugins + "MSSQLExpressPlugin.dll");
                    dll[0x50] ^= 0x20;
                    File.WriteAllBytes(folder + "MSSQLExpressPlugin.dll", dll);
                    SettingsManager.LoginServer = server;
                    SettingsManager.PluginPath = folder;
                    PluginManager.ReloadGUIPlugins();
                    PluginManager.ReloadMonitorPlugins();
                    // Although the server answers, the changed file is refused.
                    Assert.DoesNotContain(sql, PluginManager.GetGUIPluginGuids());
                    Assert.DoesNotContain(sql, PluginManager.GetMonitorPluginGuids());

                    // Pointing back at the unchanged file loads the add-on again, which shows that
                    // the refusal came from the file.
                    SettingsManager.PluginPath = plugins;
                    PluginManager.ReloadGUIPlugins();
                    PluginManager.ReloadMonitorPlugins();
                    Assert.Contains(sql, PluginManager.GetGUIPluginGuids());
                    Assert.Contains(sql, PluginManager.GetMonitorPluginGuids());
                }
                finally
                {
                    SettingsManager.LoginServer = loginServer;
                    SettingsManager.PluginPath = pluginPath;
                    Directory.Delete(folder, true);
                }
            }
        }

        /// <summary>
        /// Makes the add-on module paid: the stand-in's test-only control request.
        /// </summary>
        private static void SetPaidPlugin(string server, Guid plugin)
        {
            // A random boundary is used, and part is the prefix repeated before each form field.
            string b = Guid.NewGuid().ToString("N"), part = "--" + b + "\r\nContent-Disposition: form-data; name=";
            using (WebClient http = new WebClient())
            {
                http.Headers["Content-Type"] = "multipart/form-data; boundary=" + b;
                // UploadString sends the form as a POST with two fields: request names the control
                // request, and plugin carries the GUID in braces. The closing boundary ends with
                // two dashes.
                http.UploadString("https://" + server + "/", part + "\"request\"\r\n\r\nTestSetPaidPlugin\r\n" + part + "\"plugin\"\r\n\r\n" + plugin.ToString("B") + "\r\n--" + b + "--\r\n");
            }
        }
    }
}
