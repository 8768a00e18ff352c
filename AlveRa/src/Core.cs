/*
 * Applies a central configuration to the local backup settings and answers the host's plugin
 * queries, including the certificate check and the backup size. ApplyEnterpriseSettings drives the
 * flow: it stores the redirect root, then AddPaths and AddRedirectedPaths each add or update
 * folders and return the paths they handled. RemoveExpiredPaths then drops every remotely
 * administered folder missing from that combined list, and SetFilters replaces the global exclude
 * list. All of this goes through the shared CoreSettings.Instance, and the path builders read
 * SettingsManager.RedirectPath, so it must be set before they run.
 */
using System;
using System.Collections.Generic;
using Welmelio.Common.PluginSystem;
using AlveRa.Settings;
using AlveRa.Common;

namespace AlveRa
{
    /// <summary>
    /// Core plugin
    /// </summary>
    public class Core : IPlugin, IDisposable
    {
        #region IPlugin Members

        public string DisplayName
        {
            get { return "Welmelio - Core"; }
        }

        public string Version
        {
            get
            {
                // Reads the file version resource of the assembly running this code, so it reports
                // the built file version rather than a value kept in settings.
                System.Diagnostics.FileVersionInfo info = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
                return info.FileVersion;
            }
        }

        public Guid Identifier
        {
            // The identifier comes from the stored settings, so it stays the same across restarts
            // only as long as those settings do.
            get { return CoreSettings.Instance.GetGuid(); }
        }

        public int SortOrder
        {
            get { return 0; }
        }

        /// <summary>
        /// Empty here; the GUI and monitor subclasses override it to build their handlers.
        /// </summary>
        public virtual void Initialize()
        {
        }

        #endregion

        /// <summary>
        /// Gets the total size of the backup in bytes.
        /// </summary>
        /// <returns>
        /// Size of the backup in bytes.
		/// </returns>
        public long GetBackupSize()
        {
            // Delegates entirely to the settings object, which keeps the size figure.
            return CoreSettings.Instance.GetBackupSize();
        }

        #region IPlugin Members


        public Version PluginManagerVersion
        {
            get { return new Version(1, 7); }
        }
        #endregion

        #region IPlugin Members


        public DateTime DateTimeMinLimit
        {
            get { return new DateTime(2009, 5, 21); }
        }

        public DateTime DateTimeMaxLimit
        {
            get { return DateTime.MaxValue; }
        }
        #endregion

        #region IPlugin Members

        /// <summary>
        /// Accepts a certificate only when the policy errors equal None; any flag, such as a name
        /// mismatch or a chain error, makes it return false.
        /// </summary>
        public bool VerifyCertificate(System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            bool result;
            if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
                result = true;
            else
                result = false;
            return result;
        }

        #endregion

        /// <summary>
        /// Starting with an empty delegate means Disposed can be raised without a null check even
        /// when nobody has subscribed.
        /// </summary>
        public event EventHandler Disposed = delegate { };

        public void Dispose()
        {
            // Raising the event is all Dispose does, and the event args passed are null rather
            // than EventArgs.Empty.
            Disposed(this, null);
        }

        #region IPlugin Members

        /// <summary>
        /// A null config changes nothing. Otherwise the settings are rebuilt in a fixed order, and
        /// each step depends on the ones before it.
        /// </summary>
        public void ApplyEnterpriseSettings(Welmelio.Common.Communication.EnterpriseConfig config)
        {
            if (config != null)
            {
                // The add, update and remove calls below run with InhibitSave set, and one
                // explicit Save follows them before the flag is cleared, also when one throws.
                CoreSettings.Instance.InhibitSave = true;
                try
                {
                    // This is set first because redirectedPath reads SettingsManager.RedirectPath
                    // when it builds each user's folder.
                    Welmelio.Common.Settings.SettingsManager.RedirectPath = config.redirectPath;
                    List<string> allPaths = AddPaths(config);
                    allPaths.AddRange(AddRedirectedPaths(config));
                    // The list holds every path the two calls above added, updated or kept, so a
                    // remote folder no longer named in the config is removed here.
                    RemoveExpiredPaths(allPaths);
                    // Filters are also passed to every AddFolder and UpdateFolder call above; here
                    // they additionally replace the global exclude list.
                    SetFilters(config);
                }
                finally
                {
                    // Runs even when a step throws, so the changes made before the failure are
                    // still written.
                    CoreSettings.Instance.Save();
                    CoreSettings.Instance.InhibitSave = false;
                }
            }
        }

        /// <summary>
        /// Reads the global settings, overwrites only ExcludeList with the config's filters and
        /// writes the settings back.
        /// </summary>
        private static void SetFilters(Welmelio.Common.Communication.EnterpriseConfig config)
        {
            GlobalSettings settings =  CoreSettings.Instance.GetGlobalSettings();
            settings.ExcludeList = config.filters;
            CoreSettings.Instance.SetGlobalSettings(settings);
        }

        /// <summary>
        /// Only folders flagged RemotelyAdministered are candidates, so folders the user added
        /// locally are never removed here. Names are matched with List.Contains, meaning exact
        /// string equality, case included.
        /// </summary>
        private void RemoveExpiredPaths(List<string> expectedPaths)
        {
            List<string> toRemove = new List<string>();
            List<FolderSettings> remote = CoreSettings.Instance.GetFolders(FolderOptions.RemotelyAdministered);
            foreach (FolderSettings fs in remote)
            {
                if (!expectedPaths.Contains(fs.FolderName))
                {
                    toRemove.Add(fs.FolderName);
                }
            }
            // Removal is deferred to this second loop so the list returned by GetFolders is not
            // changed while it is being enumerated.
            foreach (string s in toRemove)
            {
                CoreSettings.Instance.RemoveFolder(s);
            }
        }

        /// <summary>
        /// Builds redirected Desktop and Documents paths for domain users only. Local users get
        /// theirs from AddPaths. A user whose paths throw is logged, and the user's redirected
        /// folders stay in the result, so RemoveExpiredPaths keeps them.
        /// </summary>
        private List<string> AddRedirectedPaths(Welmelio.Common.Communication.EnterpriseConfig config)
        {
            List<string> allPaths = new List<string>();

            // Desktop and My Docoments...
            List<string> users = Welmelio.Common.Settings.SettingsManager.getUsers();
            Welmelio.Common.LogSystem.Log.Instance.WriteLine(Welmelio.Common.LogSystem.LogLevel.INFORMATION, "Adding redirected folders");

            // The credentials flag is saved in both branches, so it always reflects whether the
            // current config contains any redirect: entry.
            if (ContainsRedirectedFolders(config))
            {
                // Redirected folders are registered with a user name and password, so the stored
                // credentials are marked as needed before they are read.
                Welmelio.Common.Settings.SettingsManager.CredentialsRequired = true;
                Welmelio.Common.Settings.SettingsManager.Save();
                using (Welmelio.Common.Settings.CredentialManager cm = new Welmelio.Common.Settings.CredentialManager(Welmelio.Common.Settings.SettingsManager.getCredentialsPath()))
                {
                    // Each user is handled in its own try block, so one user's failure does not
                    // stop the rest.
                    for (int i = 0; i < users.Count; i++)
                    {
                        string u = users[i];
                        // The password comes from the credential store for that user and is stored
                        // with each redirected folder added or updated for them.
                        string pw = cm.getPassword(u);
                        
                        try
                        {
                            List<string> toAdd = new List<string>();
                            // Add paths for redirected folders /documents and /desktop
                            foreach (string path in config.paths)
                            {
                                // Prefix checks are case-sensitive. Local users are skipped here
                                // because AddPaths builds their folders under the system drive's
                                // Users directory.
                                if (path.StartsWith("redirect:\\desktop") && !Welmelio.Common.Security.ADServices.IsLocalUser(u))
                                {
                                    toAdd.Add(redirectedPath(u, "Desktop"));
                                }
                                else if (path.StartsWith("redirect:\\document") && !Welmelio.Common.Security.ADServices.IsLocalUser(u))
                                {
                                    toAdd.Add(redirectedPath(u, "My Documents"));
                                }
                            }
                           
                            // Add paths.
                            foreach (string path in toAdd)
                            {
                                // A folder that already exists is updated with the same options
                                // and filters rather than added twice.
                                if (CoreSettings.Instance.GetFolder(path) == null)
                                {
                                    CoreSettings.Instance.AddFolder(path,
                                                             FolderOptions.LocalFolder | FolderOptions.IncludeSubDirs | FolderOptions.RedirectedFolder | FolderOptions.RemotelyAdministered,
                                                             u, pw, null, config.filters);
                                }
                                else
                                {
                                    CoreSettings.Instance.UpdateFolder(path,
                                                             FolderOptions.LocalFolder | FolderOptions.IncludeSubDirs | FolderOptions.RedirectedFolder | FolderOptions.RemotelyAdministered,
                                                             u, pw, null, config.filters);
                                }
                            }
                            allPaths.AddRange(toAdd);
                        }
                        catch (Exception ex)
                        {
                            // Both of the user's redirected paths go into the result even if they
                            // were never added. RemoveExpiredPaths then leaves any existing
                            // entries in place, and the exception is only logged.
                            allPaths.Add(redirectedPath(u, "Desktop"));
                            allPaths.Add(redirectedPath(u, "My Documents"));
                            Welmelio.Common.LogSystem.Log.Instance.WriteLine(Welmelio.Common.LogSystem.LogLevel.INFORMATION,
                                "Managing paths for user " + u + " caused exception:" + ex.ToString());
                        }
                    }
                }
            }
            else
            {
                // With no redirect: entries, credentials are marked as not required and the
                // returned list stays empty.
                Welmelio.Common.Settings.SettingsManager.CredentialsRequired = false;
                Welmelio.Common.Settings.SettingsManager.Save();
            }

            return allPaths;
        }

        private string redirectedPath(string username, string path)
        {
            string redirectPath = Welmelio.Common.Settings.SettingsManager.RedirectPath;
            return redirectPath + "\\" + username.Substring(username.IndexOf('\\') + 1).ToLower() + "\\" + path;
        }

        /// <summary>
        /// Returns true on the first path that starts with "redirect:", and false when paths is
        /// null or none match.
        /// </summary>
        private bool ContainsRedirectedFolders(Welmelio.Common.Communication.EnterpriseConfig config)
        {
            if (config.paths != null)
            {
                foreach (string path in config.paths)
                {
                    if (path.StartsWith("redirect:"))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Handles plain paths, and redirect entries only for local users. Each path added or
        /// updated is returned so RemoveExpiredPaths keeps it. With null paths it returns an empty
        /// list, which makes RemoveExpiredPaths drop every remote folder not handled by
        /// AddRedirectedPaths.
        /// </summary>
        private static List<string> AddPaths(Welmelio.Common.Communication.EnterpriseConfig config)
        {
            List<string> allPaths = new List<string>();
            List<string> users = Welmelio.Common.Settings.SettingsManager.getUsers();

            if (config.paths != null)
            {
                FolderOptions addSettings = FolderOptions.LocalFolder | FolderOptions.IncludeSubDirs | FolderOptions.RemotelyAdministered;
                foreach (string path in config.paths)
                {
                    if (!path.StartsWith("redirect:"))
                    {
                        // cmd proposes a lower case drive letter. Workaround converts it to upper case...
                        string drive = path.Substring(0, 1).ToUpper();
                        // The first character is upper-cased and joined to everything from the
                        // first colon on, so "c:\data" becomes "C:\data". A path with no colon, or
                        // an empty one, makes Substring throw, and the exception leaves
                        // ApplyEnterpriseSettings after its finally block saves.
                        string regularPath = path.Substring(path.IndexOf(':'), path.Length - path.IndexOf(':')).Insert(0, drive);
                        if (CoreSettings.Instance.GetFolder(regularPath) == null)
                        {
                            CoreSettings.Instance.AddFolder(regularPath, addSettings, "", "", null, config.filters);
                        }
                        else
                        {
                            // Change filter!!!
                            CoreSettings.Instance.UpdateFolder(regularPath, addSettings, "", "", null, config.filters);
                        }
                        allPaths.Add(regularPath);
                    }
                    else
                    {
                        // Desktop and My Docoments...
                        foreach (string u in users)
                        {
                            // Each local user gets the entry's folder under the system drive;
                            // domain users are left to AddRedirectedPaths.
                            if (Welmelio.Common.Security.ADServices.IsLocalUser(u))
                            {
                                string finalPath = null;
                                string sysdir = Environment.GetFolderPath(Environment.SpecialFolder.System);
                                if (path.StartsWith("redirect:\\desktop"))
                                {
                                    // Special folders are hard to expand in this context. Therefor a hack is needed:
                                    finalPath = sysdir.Substring(0, 3) + "Users\\" + u.Substring(u.IndexOf('\\') + 1).ToLower() + "\\Desktop";
                                }
                                else if (path.StartsWith("redirect:\\document"))
                                {
                                    // Special folders a hard to expand in this context. Therefor a hack is needed:
                                    finalPath = sysdir.Substring(0, 3) + "Users\\" + u.Substring(u.IndexOf('\\') + 1).ToLower() + "\\Documents";
                                }
                                // finalPath stays null for a redirect: entry that names neither
                                // desktop nor document, so that entry is ignored.
                                if (finalPath != null)
                                {
                                    if (CoreSettings.Instance.GetFolder(finalPath) == null)
                                    {
                                        CoreSettings.Instance.AddFolder(finalPath, addSettings,
                                                                 "", "", null, config.filters);
                                    }
                                    else
                                    {
                                        // Change filter!!!
                                        CoreSettings.Instance.UpdateFolder(finalPath, addSettings,
                                              "", "", null, config.filters);
                                    }
                                    allPaths.Add(finalPath);
                                }
                            }
                        }
                    }
                }
            }
            return allPaths;
        }

        #endregion
    }
}
