/*
 * Finds plugin assemblies in the configured plugin folder and admits only those whose signing
 * certificate has one fixed serial number and passes NtCodeTrust. It keeps only the plugins whose
 * identifiers are on the remote active list. A private singleton holds, for each plugin kind, a
 * map from identifier to live instance and a map from file path to identifier; the public static
 * methods just forward to it. A load fetches the active identifiers, disposes everything if that
 * fails, skips files already loaded (retiring those no longer active), and instantiates, checks
 * and initializes new types. Lookups load lazily when empty, and VerifyCertificate asks every
 * loaded plugin.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Linq;

using Welmelio.Common.Communication;
using Welmelio.Common.IO;
using Welmelio.Common.LogSystem;
using Welmelio.Common.Settings;
using Welmelio.Common.Security;
using Welmelio.Native.Security;

namespace Welmelio.Common.PluginSystem
{
    /// <summary>
    /// PluginManager handles the handling of plugins
    /// </summary>
    public class PluginManager
    {
        /// <summary>
        /// Singleton instance
        /// </summary>
        private static volatile PluginManager instance = null;

        /// <summary>
        /// Sync object
        /// </summary>
        private static object syncObject = new object();

        /// <summary>
        /// A guid-dictionary of GUI plugins
        /// </summary>
        private Dictionary<Guid, IGUIPlugin> guiPlugins;

        /// <summary>
        /// A filename-dictionary of loaded GUI plugins
        /// </summary>
        private Dictionary<string, Guid> guiLoadedPlugins;

        /// <summary>
        /// A guid-dictionary of Monitor plugins
        /// </summary>
        private Dictionary<Guid, IMonitorPlugin> monitorPlugins;

        /// <summary>
        /// A filename-dictionary of loaded Monitor plugins
        /// </summary>
        private Dictionary<string, Guid> monitorLoadedPlugins;

        /// <summary>
        /// A list of blacklisted plugins
        /// </summary>
        private List<Guid> blacklistedPlugins;

        /// <summary>
        /// The plugin manager version
        /// </summary>
        private static Version pluginManagerVersion = new Version(1, 7);

        /// <summary>
        /// The internal constructor of PluginManager
        /// </summary>
        private PluginManager()
        {
            // CertificateValidator is initialised once, when the singleton is first built, before
            // any plugin collection exists.
            CertificateValidator.Initialize();

            // Identifiers added here are rejected by VerifyPluginVersion before any version or
            // date check, whatever else the plugin reports.
            blacklistedPlugins = new List<Guid>();
            blacklistedPlugins.Add(new Guid("{0A77BB56-348A-4450-9807-7D8B5A94D57B}"));
            blacklistedPlugins.Add(new Guid("{2C906C53-EB39-443f-8269-5A2DB3071514}"));

            // For each kind, the identifier map owns the live instances, which are disposed when
            // dropped; the file map records which file a loaded identifier came from, so later
            // loads can skip or retire that file.
            guiPlugins = new Dictionary<Guid, IGUIPlugin>();
            guiLoadedPlugins = new Dictionary<string, Guid>();

            monitorPlugins = new Dictionary<Guid, IMonitorPlugin>();
            monitorLoadedPlugins = new Dictionary<string, Guid>();
        }

        /// <summary>
        /// Singleton pattern access method
        /// </summary>
        private static PluginManager Instance
        {
            get
            {
                // Same double-checked locking as Log.Instance: the volatile field plus a second
                // check inside the lock give a single instance.
                if (instance == null)
                {
                    lock (syncObject)
                    {
                        if (instance == null)
                        {
                            instance = new PluginManager();
                        }
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// Reads a certificate ID from a file signature
        /// </summary>
        /// <param name="path">The file with embedded hexadecimal certificate serial number</param>
        /// <returns>The serial number; an exception is thrown in case the file is not signed</returns>
        private string GetFileCertificateID(string path)
        {
            // The serial is built as lowercase hex pairs joined by colons. Each byte is prepended,
            // which turns the least-significant-first order of GetSerialNumber into the usual
            // display order.
            string serialNumber = "";

            try
            {
                X509Certificate certIn = null;

                // Create X509Certificate from signed file
                certIn = X509Certificate.CreateFromSignedFile(path);

                // Get the serial number
                foreach (byte number in certIn.GetSerialNumber())
                {
                    // Convert serialNumber to a hex string.
                    // Sample output: 01:c5:1f:75:7c:b0:51:f3:a4:a4:89:8e
                    serialNumber = number.ToString("X2").ToLowerInvariant() + ":" + serialNumber;
                }

                // Each step leaves a trailing colon, which Trim removes: bytes 8e then 89 give
                // "8e:", then "89:8e:", then "89:8e".
                serialNumber = serialNumber.Trim(':');
            }
            catch (System.Security.Cryptography.CryptographicException ex)
            {
                // The file does not contain signature informaton
                string name = path.Replace("/", "\\");
                // Only the part after the last backslash is logged. With no separator, LastIndexOf
                // returns -1 and the whole string is kept; "plugins/a.dll" becomes "a.dll".
                name = name.Substring(name.LastIndexOf("\\") + 1);

                Log.Instance.WriteLine(LogLevel.Info, "Kunde inte läsa certifikat från potentiell komponent: " + name, ex);

                // The exception is rethrown after logging, so callers get a CryptographicException
                // for any unsigned file.
                throw ex;
            }

            return serialNumber;
        }

        /// <summary>
        /// Verify version comparabillity of a provided plugin instance
        /// </summary>
        /// <param name="plugin">The plugin to verify</param>
        /// <remarks>An exception will be thrown if the verification fails</remarks>
        private void VerifyPluginVersion(IPlugin plugin)
        {
            // One UtcNow snapshot serves both date checks; DateTime comparison ignores Kind, so
            // the plugin's limits are compared as if they were UTC.
            DateTime utcNow = DateTime.UtcNow;

            foreach (Guid blacklistedPlugin in blacklistedPlugins)
            {
                // The checks run in a fixed order (blacklist, manager version, start date, end
                // date), and the first failure throws, so a blacklisted plugin reports
                // incompatibility even if it has also expired.
                if (plugin.Identifier.Equals(blacklistedPlugin))
                {
                    throw new Exception("Pluginet är inte kompatibelt med den här versionen av Welmelio.");
                }
            }

            // Version != compares every component, so a plugin must report exactly the Version
            // built here: new Version(1, 7, 0) has Build 0 where this one has -1, so it is
            // rejected.
            if (plugin.PluginManagerVersion != pluginManagerVersion)
            {
                throw new Exception("Pluginet är inte kompatibelt med den här versionen av Welmelio.");
            }

            if (plugin.DateTimeMinLimit > utcNow)
            {
                throw new Exception("Pluginet är inte giltigt än.");
            }

            if (plugin.DateTimeMaxLimit < utcNow)
            {
                throw new Exception("Pluginet har gått ut. Var vänlig uppgradera.");
            }
        }

        /// <summary>
        /// Verify trust of certificate for codesigning
        /// </summary>
        /// <param name="path">The path of the file for trust verification of its signature and certificate serial number.</param>
        /// <returns>True if the certificate serial number is considered as trusted and the file's signature is valid and trusted (Authenticode)</returns>
        private bool VerifyPluginCertificateID(string path)
        {
            // For an unsigned file GetFileCertificateID throws, and the exception passes through
            // this method to the loader's per-file catch instead of turning into false.
            string serialNumber = GetFileCertificateID(path);

            // Verify serial number, and that the signature matches the file and chains to a trusted root
            if (serialNumber.Equals("0B:6F:A9:66:2A:20:61:17:F1:40:D0:F5:DA:4F:65:A9", StringComparison.CurrentCultureIgnoreCase) && NtCodeTrust.IsFileTrusted(path))
            {
                // Reached only when both checks hold; && means NtCodeTrust is consulted only after
                // the serial matches, and the case-insensitive comparison lets the lowercase hex
                // match the uppercase constant.
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reload and reinitialize the list of available GUI plugins
        /// </summary>
        /// <returns>A list of all reloaded gui plugins</returns>
        private List<IGUIPlugin> InternalReloadGUIPlugins()
        {
            // A reload does not clear earlier state: plugins that are loaded and still active stay
            // in the maps, and the returned list holds only the plugins initialized during this
            // call.
            return LoadAndInitializeGUIPlugins();
        }

        /// <summary>
        /// Reload and reinitialize the list of available Monitor plugins
        /// </summary>
        /// <returns>A list of all reloaded monitor plugins</returns>
        private List<IMonitorPlugin> InternalReloadMonitorPlugins()
        {
            // Same as the GUI reload, but for Monitor plugins and their own pair of maps.
            return LoadAndInitializeMonitorPlugins();
        }

        /// <summary>
        /// Loads and initializes all GUI plugins in the "plugins" directory
        /// </summary>
        /// <remarks>
        /// All plugins must inherit the <see cref="IGUIPlugin"/> interface
        /// </remarks>
        /// <returns>A list of all loaded gui plugins</returns>
        private List<IGUIPlugin> LoadAndInitializeGUIPlugins()
        {
            List<IGUIPlugin> initializedGUIPlugins = new List<IGUIPlugin>();
            // Every .dll in the plugin folder is a candidate; each unsigned or unusable file is
            // rejected alone, and the loop goes on.
            string[] files = Directory.GetFiles(SettingsManager.PluginPath, "*.dll");

            List<Guid> remotePluginList = null;

            try
            {
                // The remote list decides which new plugins may be initialized and which loaded
                // ones must be retired.
                remotePluginList = Communicator.GetActivePlugins();
            }
            catch (CommunicationException ex)
            {
                // Without the remote list nothing counts as active, so every loaded GUI plugin is
                // disposed, both maps are cleared, and the result is empty.
                Log.Instance.WriteLine(LogLevel.Critical, "Unable to initialize GUI plugins", ex);

                // If we couldn't get the current plugin list, reset all previously loaded plugins
                foreach (IGUIPlugin plugin in guiPlugins.Values)
                {
                    plugin.Dispose();
                }
                guiPlugins.Clear();
                guiLoadedPlugins.Clear();

                return initializedGUIPlugins;
            }

            foreach (string file in files)
            {
                try
                {
                    // The signature check comes first and runs on every load, even for files
                    // already loaded.
                    if (!VerifyPluginCertificateID(file))
                    {
                        // The message reads the certificate ID a second time; an unsigned file
                        // never gets here, because VerifyPluginCertificateID has already thrown.
                        Log.Instance.WriteLine(LogLevel.Warning, "Kunde inte ladda modul från filen " + file + ", felaktig signering: " + GetFileCertificateID(file).ToUpper());

                        continue;
                    }

                    // A known file is never loaded again: if its identifier has left the active
                    // list, its instance is disposed and both map entries removed; otherwise it
                    // keeps running untouched.
                    if (guiLoadedPlugins.ContainsKey(file))
                    {
                        if (!remotePluginList.Contains(guiLoadedPlugins[file]) && guiPlugins.ContainsKey(guiLoadedPlugins[file]))
                        {
                            guiPlugins[guiLoadedPlugins[file]].Dispose();
                            guiPlugins.Remove(guiLoadedPlugins[file]);
                            guiLoadedPlugins.Remove(file);
                        }

                        continue;
                    }

                    // Load assembly from file
                    Assembly assembly = Assembly.LoadFile(file);

                    // Get all types from assembly
                    foreach (Type type in assembly.GetTypes())
                    {
                        // Check if type is inherited from IGUIPlugin interface
                        if (typeof(IGUIPlugin).IsAssignableFrom(type))
                        {
                            // Each matching type is handled on its own, so a failure to create,
                            // verify or initialize one type is logged and the file's other types
                            // still load.
                            try
                            {
                                // Make instance
                                IGUIPlugin instance = (IGUIPlugin)assembly.CreateInstance(type.FullName);

                                // The check runs on a constructed instance, so the type's
                                // constructor has already run even if the plugin is then rejected.
                                VerifyPluginVersion(instance);

                                // Plugins not on the active list are constructed and checked but
                                // never initialized or stored.
                                if (remotePluginList.Contains(instance.Identifier))
                                {
                                    // Initialize instance
                                    instance.Initialize();

                                    // Dictionary.Add throws if the identifier is already stored;
                                    // the catch below logs that after Initialize has run.
                                    guiPlugins.Add(instance.Identifier, instance);
                                    initializedGUIPlugins.Add(instance);

                                    // Only the first stored type of a file is mapped, so the
                                    // retirement check above acts on that identifier; a file with
                                    // no active type stays unmapped and is examined again on the
                                    // next load.
                                    if (!guiLoadedPlugins.ContainsKey(file))
                                    {
                                        guiLoadedPlugins.Add(file, instance.Identifier);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.Instance.WriteLine(LogLevel.Warning, "Kunde inte instansiera komponenten \"" + type.Name + "\", fel: " + ex.Message);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Per-file failures, such as an unsigned file, a bad image or a type load
                    // error, are logged with the bare file name, and the loop goes on.
                    Log.Instance.WriteLine(LogLevel.Warning, "Kunde inte ladda modulen \"" + FileSystemHelper.GetFileName(file) + "\", fel; " + ex.Message);
                }
            }

            return initializedGUIPlugins;
        }

        /// <summary>
        /// Loads and initializes all Monitor plugins in the "plugins" directory
        /// </summary>
        /// <remarks>
        /// All plugins must inherit the <see cref="IMonitorPlugin"/> interface
        /// </remarks>
        /// <returns>A list of all loaded monitor plugins</returns>
        private List<IMonitorPlugin> LoadAndInitializeMonitorPlugins()
        {
            List<IMonitorPlugin> initializedMonitorPlugins = new List<IMonitorPlugin>();
            string[] files = Directory.GetFiles(SettingsManager.PluginPath, "*.dll");

            List<Guid> remotePluginList = null;

            try
            {
                remotePluginList = Communicator.GetActivePlugins();
            }
            catch (CommunicationException ex)
            {
                // Same failure handling as the GUI loader: every loaded Monitor plugin is disposed
                // and both Monitor maps are cleared.
                Log.Instance.WriteLine(LogLevel.Critical, "Unable to initialize Monitor plugins", ex);

                // If we couldn't get the current plugin list, reset all previously loaded plugins
                foreach (IMonitorPlugin plugin in monitorPlugins.Values)
                {
                    plugin.Dispose();
                }
                monitorPlugins.Clear();
                monitorLoadedPlugins.Clear();

                return initializedMonitorPlugins;
            }

            foreach (string file in files)
            {
                try
                {
                    if (!VerifyPluginCertificateID(file))
                    {
                        Log.Instance.WriteLine(LogLevel.Warning, "Kunde inte ladda modul från filen " + file + ", felaktig signering :" + GetFileCertificateID(file));

                        continue;
                    }

                    // Same skip-or-retire rule as the GUI loader, applied through the Monitor
                    // maps.
                    if (monitorLoadedPlugins.ContainsKey(file))
                    {
                        if (!remotePluginList.Contains(monitorLoadedPlugins[file]) && monitorPlugins.ContainsKey(monitorLoadedPlugins[file]))
                        {
                            monitorPlugins[monitorLoadedPlugins[file]].Dispose();
                            monitorPlugins.Remove(monitorLoadedPlugins[file]);
                            monitorLoadedPlugins.Remove(file);
                        }

                        continue;
                    }

                    // Load assembly from file
                    Assembly assembly = Assembly.LoadFile(file);

                    // Unlike the GUI loader, only classes are taken here, so interfaces and other
                    // non-class types assignable to IMonitorPlugin are never instantiated.
                    IEnumerable<Type> pluginClasses = (from t in assembly.GetTypes()
                                                       where t.IsClass && typeof(IMonitorPlugin).IsAssignableFrom(t)
                                                       select t);

                    // Get all types from assembly
                    foreach (Type type in pluginClasses)
                    {
                        try
                        {
                            // Make instance
                            IMonitorPlugin instance = (IMonitorPlugin)assembly.CreateInstance(type.FullName);

                            VerifyPluginVersion(instance);

                            // As with GUI plugins, inactive types are verified but never
                            // initialized, and Add throws on an identifier already stored.
                            if (remotePluginList.Contains(instance.Identifier))
                            {
                                // Initialize instance
                                instance.Initialize();

                                monitorPlugins.Add(instance.Identifier, instance);
                                initializedMonitorPlugins.Add(instance);

                                // Only the first stored type per file is mapped; a file with no
                                // active type is examined again next time.
                                if (!monitorLoadedPlugins.ContainsKey(file))
                                {
                                    monitorLoadedPlugins.Add(file, instance.Identifier);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Instance.WriteLine(LogLevel.Warning, "Kunde inte instansiera komponenten \"" + type.Name + "\", fel: " + ex.Message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Instance.WriteLine(LogLevel.Warning, "Kunde inte ladda modulen \"" + FileSystemHelper.GetFileName(file) + "\", fel; " + ex.Message);
                }
            }

            return initializedMonitorPlugins;
        }
        
        /// <summary>
        /// Gets all GUI plugins and sorts the list by sort order
        /// </summary>
        /// <remarks>
        /// The GUI plugins can be get as specified in <see cref="IGUIPlugin"/>
        /// </remarks>
        /// <returns>A list of GUI plugin unique identifiers</returns>
        private Guid[] InternalGetGUIPluginGuids()
        {
            // Lazy load: an empty map triggers a load whose return value is ignored, because the
            // map itself is read next; if nothing is active, the load repeats on every call.
            if (guiPlugins.Count == 0)
            {
                LoadAndInitializeGUIPlugins();
            }

            // Plugins may share a sort order: equal orders are kept, in the order they are added
            SortedList<int, Guid> orderedList = new SortedList<int, Guid>(Comparer<int>.Create((x, y) => x < y ? -1 : 1));

            // Get plugin names and add them to a sortable list
            foreach (IPlugin plugin in guiPlugins.Values)
            {
                // The comparer never returns 0, so equal SortOrder values never collide: orders 2,
                // 1, 2 give the identifiers in the order 1, then the first 2, then the second 2.
                orderedList.Add(plugin.SortOrder, plugin.Identifier);
            }

            Guid[] returnArray = new Guid[orderedList.Count];
            // Only the values are copied out, already in ascending SortOrder.
            orderedList.Values.CopyTo(returnArray, 0);

            return returnArray;
        }

        /// <summary>
        /// Gets all Monitor plugins and sorts the list by sort order
        /// </summary>
        /// <remarks>
        /// The Monitor plugins can be get as specified in <see cref="IMonitorPlugin"/>
        /// </remarks>
        /// <returns>A list of Monitor plugin unique identifiers</returns>
        private Guid[] InternalGetMonitorPluginGuids()
        {
            // Same lazy load as for GUI plugins, through the Monitor loader.
            if (monitorPlugins.Count == 0)
            {
                LoadAndInitializeMonitorPlugins();
            }

            // Plugins may share a sort order: equal orders are kept, in the order they are added
            SortedList<int, Guid> orderedList = new SortedList<int, Guid>(Comparer<int>.Create((x, y) => x < y ? -1 : 1));

            // Get plugin names and add them to a sortable list
            foreach (IPlugin plugin in monitorPlugins.Values)
            {
                orderedList.Add(plugin.SortOrder, plugin.Identifier);
            }

            Guid[] returnArray = new Guid[orderedList.Count];
            orderedList.Values.CopyTo(returnArray, 0);

            return returnArray;
        }

        /// <summary>
        /// Gets a particular GUI plugin
        /// </summary>
        /// <param name="guiPluginGuid">The plugin ID</param>
        /// <remarks>
        /// Returned plugin will inherit the <see cref="IGUIPlugin"/> interface
        /// </remarks>
        /// <returns>A GUI plugin instance</returns>
        private IGUIPlugin InternalGetGUIPlugin(Guid guiPluginGuid)
        {
            // A lookup never triggers a load, so asking before any GetGUIPluginGuids or
            // ReloadGUIPlugins call finds nothing and throws.
            if (guiPlugins.ContainsKey(guiPluginGuid))
            {
                return guiPlugins[guiPluginGuid];
            }
            else
            {
                throw new PluginNotFoundException("No plugin with the given GUID could be found", guiPluginGuid);
            }
        }

        /// <summary>
        /// Gets a particular Monitor plugin
        /// </summary>
        /// <param name="monitorPluginGuid">The plugin ID</param>
        /// <remarks>
        /// Returned plugin will inherit the <see cref="IMonitorPlugin"/> interface
        /// </remarks>
        /// <returns>A Monitor plugin instance</returns>
        private IMonitorPlugin InternalGetMonitorPlugin(Guid monitorPluginGuid)
        {
            // Same rule as the GUI lookup: only plugins already loaded can be found.
            if (monitorPlugins.ContainsKey(monitorPluginGuid))
            {
                return monitorPlugins[monitorPluginGuid];
            }
            else
            {
                throw new PluginNotFoundException("No plugin with the given GUID could be found", monitorPluginGuid);
            }
        }

        /// <summary>
        /// The peer server certificate verification callback
        /// </summary>
        /// <param name="certificate">The server certificate of the peer</param>
        /// <param name="chain">The certificate chain of the server certificate</param>
        /// <param name="sslPolicyErrors">Any errors while performing validation</param>
        /// <returns>The returned value is simply whether the component in question verified it as valid
        /// or not. If one component verifies the certificate as valid it is considered a success for the
        /// complete system. If no one claims it is valid it is considered invalid.</returns>
        private bool InternalVerifyCertificate(X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // GUI plugins are asked first, then Monitor plugins; the first plugin to return true
            // ends the search, and with no plugins loaded the result is false.
            foreach (Guid guiPlugin in guiPlugins.Keys)
            {
                if (guiPlugins[guiPlugin].VerifyCertificate(certificate, chain, sslPolicyErrors) == true)
                {
                    return true;
                }
            }

            foreach (Guid monitorPlugin in monitorPlugins.Keys)
            {
                if (monitorPlugins[monitorPlugin].VerifyCertificate(certificate, chain, sslPolicyErrors) == true)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reload and initializes all GUI plugins in the "plugins" directory
        /// </summary>
        /// <remarks>
        /// All plugins must inherit the <see cref="IGUIPlugin"/> interface
        /// </remarks>
        /// <returns>A list of all reloaded gui plugins</returns>
        public static List<IGUIPlugin> ReloadGUIPlugins()
        {
            // Every static entry point goes through Instance, so the first call to any of them
            // builds the manager and initialises CertificateValidator.
            return Instance.InternalReloadGUIPlugins();
        }

        /// <summary>
        /// Reload and initializes all Monitor plugins in the "plugins" directory
        /// </summary>
        /// <remarks>
        /// All plugins must inherit the <see cref="IMonitorPlugin"/> interface
        /// </remarks>
        /// <returns>A list of all reloaded Monitor plugins</returns>
        public static List<IMonitorPlugin> ReloadMonitorPlugins()
        {
            return Instance.InternalReloadMonitorPlugins();
        }

        /// <summary>
        /// Gets all GUI plugins and sorts the list by sort order
        /// </summary>
        /// <remarks>
        /// The GUI plugins can be get as specified in <see cref="IGUIPlugin"/>
        /// </remarks>
        /// <returns>A list of GUI plugin unique identifiers</returns>
        public static Guid[] GetGUIPluginGuids()
        {
            return Instance.InternalGetGUIPluginGuids();
        }

        /// <summary>
        /// Gets a particular GUI plugin
        /// </summary>
        /// <param name="guiPluginGuid">The plugin ID</param>
        /// <remarks>
        /// Returned plugin will inherit the <see cref="IGUIPlugin"/> interface
        /// </remarks>
        /// <returns>A GUI plugin instance</returns>
        public static IGUIPlugin GetGUIPlugin(Guid guiPluginGuid)
        {
            return Instance.InternalGetGUIPlugin(guiPluginGuid);
        }

        /// <summary>
        /// Gets all Monitor plugins and sorts the list by sort order
        /// </summary>
        /// <remarks>
        /// The Monitor plugins can be get as specified in <see cref="IMonitorPlugin"/>
        /// </remarks>
        /// <returns>A list of Monitor plugin unique identifiers</returns>
        public static Guid[] GetMonitorPluginGuids()
        {
            return Instance.InternalGetMonitorPluginGuids();
        }

        /// <summary>
        /// Gets a particular Monitor plugin
        /// </summary>
        /// <param name="pluginGuid">The plugin ID</param>
        /// <remarks>
        /// Returned plugin will inherit the <see cref="IMonitorPlugin"/> interface
        /// </remarks>
        /// <returns>A Monitor plugin instance</returns>
        public static IMonitorPlugin GetMonitorPlugin(Guid pluginGuid)
        {
            return Instance.InternalGetMonitorPlugin(pluginGuid);
        }

        /// <summary>
        /// The peer server certificate verification callback
        /// </summary>
        /// <param name="certificate">The server certificate of the peer</param>
        /// <param name="chain">The certificate chain of the server certificate</param>
        /// <param name="sslPolicyErrors">Any errors while performing validation</param>
        /// <returns>The returned value is simply whether the component in question verified it as valid
        /// or not. If one component verifies the certificate as valid it is considered a success for the
        /// complete system. If no one claims it is valid it is considered invalid.</returns>
        public static bool VerifyCertificate(X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // Does not load plugins, so only plugins already loaded take part in the decision.
            return Instance.InternalVerifyCertificate(certificate, chain, sslPolicyErrors);
        }
    }
}
