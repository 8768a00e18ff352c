/*
 * Keeps the monitor's status, description and last-sync time in Monitor.xml under
 * SettingsManager.DataPath, behind a lazily created singleton. The constructor loads the file
 * while holding a named global mutex, or builds a fresh document if the file is missing or fails
 * to parse, and adds any missing element. SetStatus and Initialize change the in-memory nodes and
 * then rewrite the whole file under the same mutex. The LastSynchTime setter changes only the
 * in-memory node, so its value reaches disk on the next save. Clear deletes the file without
 * touching the loaded document, so a later save writes that document back.
 */
using System;
using Welmelio.Common.LogSystem;
using Welmelio.Common.Settings;
using System.IO;
using System.Xml;
using System.Threading;

namespace Welmelio
{
    class StatusReporter
    {

        #region Singleton
        /// <summary>
        /// Created on first access to Instance. syncObj guards that creation.
        /// </summary>
        private static StatusReporter instance = null;
        private static Object syncObj = new Object();

        private StatusReporter()
        {
            bool mutexCreated = false;

            // Needed if running as local service, to set it to system wide
            System.Security.AccessControl.MutexAccessRule rule = new System.Security.AccessControl.MutexAccessRule(
                new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.WorldSid, null),
                System.Security.AccessControl.MutexRights.FullControl,
                System.Security.AccessControl.AccessControlType.Allow);

            // The security object carries the single rule that gives everyone full control. It
            // takes effect only if this constructor call creates the mutex rather than opening one
            // that already exists.
            System.Security.AccessControl.MutexSecurity mSec = new System.Security.AccessControl.MutexSecurity();
            mSec.AddAccessRule(rule);

            // The Global\ prefix makes the name visible across sessions, so every process using
            // the same name shares one lock. The mutex is not owned on creation.
            fileMutex = new Mutex(false, @"Global\EA289F28-CA78-4d6b-ABC7-0E3DB6E40412", out mutexCreated, mSec);


            xmlDoc = new XmlDocument();

            if (File.Exists(SettingsManager.DataPath + "Monitor.xml"))
            {
                // Starts as true, so only a successful Load marks the file as good.
                bool corrupt = true;
                FileStream file;

                try
                {
                    try
                    {
                        // An AbandonedMutexException still hands ownership to this thread, so it
                        // is swallowed and loading goes ahead. The finally block below releases
                        // the mutex.
                        fileMutex.WaitOne();
                    }
                    catch (AbandonedMutexException)
                    {
                    }
                    file = null;

                    // Load the XML
                    try
                    {
                        // FileShare.Read lets other readers open the file at the same time while
                        // writers are kept out.
                        file = File.Open(SettingsManager.DataPath + "Monitor.xml", FileMode.Open, FileAccess.Read, FileShare.Read);
                        xmlDoc.Load(file);

                        corrupt = false;
                    }
                    catch (XmlException xe)
                    {
                        Log.Instance.WriteLine(LogLevel.WARNING, "Monitor.xml seem to be corrupt");
                        corrupt = true;
                    }
                    finally
                    {
                        if (file != null)
                        {
                            file.Close();
                            file.Dispose();
                            file = null;
                        }

                        fileMutex.ReleaseMutex();
                    }
                }
                catch (AbandonedMutexException ex)
                {
                    // Releases the mutex through the exception's own mutex reference if the
                    // abandoned case escapes the inner handling.
                    if (ex.Mutex != null)
                    {
                        ex.Mutex.ReleaseMutex();
                    }
                }


                // Loading a corrupt or unreadable file rebuilds an empty document (dropping what a
                // failed load left in it), which overwrites the old file on the next save.
                if (corrupt)
                {
                    xmlDoc = new XmlDocument();
                    InitializeXml();
                    return;
                }



                // After a good load, each of the three data elements is looked up by name under
                // the root and created with a default if missing, so the properties never get a
                // null node. The version element is not checked.
                XmlNode root = xmlDoc.DocumentElement;

                lastSynchNode = root["lastSynch"];
                if (lastSynchNode == null)
                {
                    lastSynchNode = xmlDoc.CreateElement("lastSynch");
                    // "0" parses as zero ticks, which is DateTime.MinValue in UTC, before the
                    // getter converts it to local time.
                    lastSynchNode.InnerText = "0";
                    root.AppendChild(lastSynchNode);
                }


                statusNode = root["status"];
                if (statusNode == null)
                {
                    statusNode = xmlDoc.CreateElement("status");
                    statusNode.InnerText = String.Empty;
                    root.AppendChild(statusNode);
                }


                descriptionNode = root["description"];
                if (descriptionNode == null)
                {
                    descriptionNode = xmlDoc.CreateElement("description");
                    descriptionNode.InnerText = String.Empty;
                    root.AppendChild(descriptionNode);
                }
            }
            else
            {
                InitializeXml();
            }
        }
        #endregion


        #region Init Xml

        /// <summary>
        /// Builds a new document in memory: an XML declaration, a monitorstatus root with version
        /// "1.0", lastSynch "0", and empty status and description elements. It expects an empty
        /// xmlDoc, and both callers supply a fresh one. Nothing is written to disk until SaveStatus
        /// runs.
        /// </summary>
        void InitializeXml()
        {
            // Append Declaration
            xmlDoc.AppendChild(xmlDoc.CreateXmlDeclaration("1.0", "utf-8", null));

            // Append root node
            XmlNode root = xmlDoc.CreateElement("monitorstatus");
            xmlDoc.AppendChild(root);

            // Append version node
            XmlNode versionNode = xmlDoc.CreateElement("version");
            versionNode.InnerText = "1.0";
            root.AppendChild(versionNode);

            // Append lastsynch node
            lastSynchNode = xmlDoc.CreateElement("lastSynch");
            lastSynchNode.InnerText = "0";
            root.AppendChild(lastSynchNode);

            // Append status node
            statusNode = xmlDoc.CreateElement("status");
            root.AppendChild(statusNode);

            // Append description node
            descriptionNode = xmlDoc.CreateElement("description");
            root.AppendChild(descriptionNode);
        }

        #endregion // Init XML


        #region Properties

        #region Status

        /// <summary>
        /// Reads and writes the node text directly. Changes stay in memory until SaveStatus writes
        /// the file.
        /// </summary>
        string Status
        {
            get
            {
                return statusNode.InnerText;
            }
            set
            {
                statusNode.InnerText = value;
            }

        }

        string Description
        {
            get
            {
                return descriptionNode.InnerText;
            }
            set
            {
                descriptionNode.InnerText = value;
            }

        }

        DateTime LastSynch
        {
            get
            {
                // The value is stored as a decimal count of UTC ticks. Setting a time whose UTC
                // ticks are 1000 stores "1000", and the getter parses that back as UTC and
                // converts it to local time. Text that is not a number makes Int64.Parse throw.
                DateTime utcretval = new DateTime(Int64.Parse(lastSynchNode.InnerText), DateTimeKind.Utc);

                return utcretval.ToLocalTime();
            }
            set
            {
                lastSynchNode.InnerText = value.ToUniversalTime().Ticks.ToString();
            }

        }

        #endregion // Status

        #endregion // Properties

        #region Methods

        #region SaveStatus

        /// <summary>
        /// Method to save the status.
        /// </summary>
        private void SaveStatus()
        {
            try
            {
                try
                {
                    // An abandoned mutex is handled the same way as in the constructor: ownership
                    // is kept and the save proceeds.
                    fileMutex.WaitOne();
                }
                catch (AbandonedMutexException)
                {
                }

                // Save the XML
                try
                {
                    // FileMode.Create truncates or creates the file, and FileShare.None blocks
                    // other opens during the write. Errors are only logged, so after a failed save
                    // the in-memory values differ from the file until the next successful save.
                    FileStream file = File.Open(SettingsManager.DataPath + "Monitor.xml", FileMode.Create, FileAccess.Write, FileShare.None);
                    xmlDoc.Save(file);

                    file.Flush();
                    file.Close();
                    file.Dispose();
                    file = null;
                }
                catch (Exception ex)
                {
                    Log.Instance.WriteLine(LogLevel.CRITICAL, "Kunde inte uppdatera statusinformation: " + ex.Message);
                }
                finally
                {
                    fileMutex.ReleaseMutex();
                }
            }
            catch (AbandonedMutexException ex)
            {
                if (ex.Mutex != null)
                {
                    ex.Mutex.ReleaseMutex();
                }
            }
        }

        #endregion // SaveStatus

        #region Access

        private static StatusReporter Instance
        {
            get
            {
                    // Double-checked creation: only the first caller to get the lock builds the
                    // instance, and later calls return without locking.
                    if (instance == null)
                    {
                        lock (syncObj)
                        {
                            if (instance == null)
                                instance = new StatusReporter();
                        }
                    }
                return instance;
            }
        }

        /// <summary>
        /// Blanks status and description and saves. The stored last-sync time is kept.
        /// </summary>
        public static void Initialize()
        {
            StatusReporter.Instance.Status = string.Empty;
            StatusReporter.Instance.Description = string.Empty;
            StatusReporter.Instance.SaveStatus();
        }

        /// <summary>
        /// Works on the path alone and never touches the singleton. Failures to delete are logged,
        /// not thrown. If the instance already exists, the next save rewrites the file with its
        /// in-memory values, last-sync time included.
        /// </summary>
        public static void Clear()
        {
            try
            {
                if (File.Exists(SettingsManager.DataPath + "Monitor.xml"))
                {
                    File.Delete(SettingsManager.DataPath + "Monitor.xml");
                }
            }
            catch (Exception ex)
            {
                Log.Instance.WriteLine(LogLevel.CRITICAL, "Fel när Monitor.xml skulle nollställas: " + ex.Message);
            }
        }

        /// <summary>
        /// Both fields are set before one save, so the file never holds a new status with an old
        /// description. Any string is accepted; STATUS_BUSY and STATUS_IDLE are the named values.
        /// </summary>
        public static void SetStatus(string status, string description)
        {
            StatusReporter.Instance.Status = status;
            StatusReporter.Instance.Description = description;
            StatusReporter.Instance.SaveStatus();
        }

        public const string STATUS_BUSY = "busy";
        public const string STATUS_IDLE = "idle";

        #endregion // Access



        /// <summary>
        /// The setter does not save. The new time reaches Monitor.xml only when Initialize or
        /// SetStatus saves next.
        /// </summary>
        public static DateTime LastSynchTime
        {
            get
            {
                return StatusReporter.Instance.LastSynch;
            }
            set
            {
                StatusReporter.Instance.LastSynch = value;
            }
        }
        #endregion // Methods

        #region Members
        /// <summary>
        /// The three node fields point into xmlDoc and must be reassigned whenever xmlDoc is
        /// replaced, as InitializeXml does after a corrupt load.
        /// </summary>
        XmlDocument xmlDoc;
        XmlNode statusNode;
        XmlNode descriptionNode;
        XmlNode lastSynchNode;

        /// <summary>
        /// The same named mutex guards both the load in the constructor and every SaveStatus write.
        /// </summary>
        Mutex fileMutex;

        #endregion //Members
    }
}
