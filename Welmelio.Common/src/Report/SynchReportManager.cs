/*
 * Keeps the synchronization reports of this process and stores them in SynchReports.xml under the
 * data path. A machine-wide named mutex guards file reads and writes between processes. New runs
 * come from CreateReport and are added with AddReport, which stamps the end time. SaveToXml writes
 * the in-memory list, trimmed to the newest reports, and LoadFromXml replaces both that list and
 * the cached XML document from disk. GetHTMLStream works from the cached document only, so a
 * report added since the last load shows there only after a save and a fresh load.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Xml;
using System.Xml.Xsl;
using Welmelio.Common.IO;
using Welmelio.Common.Settings;
using Welmelio.Common.LogSystem;
using Welmelio.Common.Properties;

namespace Welmelio.Common.Report
{
    public class SynchReportManager
    {
        /// <summary>
        /// Upper bound on the reports kept by SaveToXml; older ones are dropped from memory and
        /// from the file.
        /// </summary>
        private const int NumberOfReportsToKeep = 40;

        private static SynchReportManager instance = null;
        private static object syncObj = new Object();

        private Mutex fileMutex;
        private XmlDocument xmlReports;
        private List<SynchReport> reports;

        /// <summary>
        /// The mutex starts unowned; each load and save takes it with WaitOne and releases it
        /// afterwards.
        /// </summary>
        private SynchReportManager() {
            bool createdNew = false;

            // Allow global access (both for local admins and everyone else).
            MutexAccessRule mutexAccessRule = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.FullControl, AccessControlType.Allow);
            MutexSecurity mutexSecurity = new MutexSecurity();
            mutexSecurity.AddAccessRule(mutexAccessRule);

            // The Global prefix puts the name in the machine-wide namespace, so processes in other
            // sessions share the same mutex.
            this.fileMutex = new Mutex(false, @"Global\DD4DAF32-C68C-42fa-92B5-7A192E7DCC3A", out createdNew, mutexSecurity);
            this.reports = new List<SynchReport>();
        }

        public static SynchReportManager Instance {
            get {
                // The outer test skips the lock once the instance exists. The inner test stops two
                // threads that both saw null from building two managers.
                if (instance == null) {
                    lock (syncObj) { // To make it thread safe
                        if (instance == null) {
                            instance = new SynchReportManager();                            
                        }
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// The report is not stored; it reaches the list only through AddReport.
        /// </summary>
        public SynchReport CreateReport() {
            return new SynchReport(DateTime.UtcNow);
        }


        /// <summary>
        /// Returns start times in list order: file order after LoadFromXml, followed by the order
        /// of AddReport calls.
        /// </summary>
        public List<DateTime> GetReportDateTimes() {
            List<DateTime> datetimes = new List<DateTime>();

            if (this.reports != null) {
                foreach (SynchReport report in this.reports) {
                    datetimes.Add(report.StartTime);
                }
            }

            return datetimes;
        }

        public void AddReport(SynchReport report) {
            // Overwrites any earlier end time, so adding the same report twice stamps it again and
            // lists it twice; nothing is written until SaveToXml.
            report.EndTime = DateTime.UtcNow;
            this.reports.Add(report);
        }

        public void LoadFromXml() {
            // Blocks until no other process or thread holds the file lock.
            this.fileMutex.WaitOne();
            try {
                if (FileSystemHelper.Exists(SettingsManager.DataPath + "SynchReports.xml")) {
                    // The reports and the document are built in temporaries and swapped in only
                    // after the whole file has parsed, so an unreadable file leaves the previous
                    // state as it was; a missing file also leaves it unchanged.
                    List<SynchReport> tmpReports = new List<SynchReport>();

                    XmlDocument tmpXmlReports = new XmlDocument();
                    // With no resolver, the loader fetches no external entities or DTDs.
                    tmpXmlReports.XmlResolver = null;
                    tmpXmlReports.Load(SettingsManager.DataPath + "SynchReports.xml");

                    foreach (XmlNode child in tmpXmlReports.DocumentElement.SelectNodes("child::report")) {
                        if (child is XmlElement) {
                            SynchReport report = new SynchReport((XmlElement)child);
                            tmpReports.Add(report);
                        }
                    }

                    this.reports = tmpReports;
                    this.xmlReports = tmpXmlReports;
                    
                }
            } catch (Exception ex) {
                // Any failure is written to the log at Info level and the method returns normally.
                Log.Instance.WriteLine(LogLevel.Info, "Fel i rapporhantering; " + ex.Message);
            }

            // Released after the catch, so the mutex is freed whether the load succeeded or
            // failed.
            this.fileMutex.ReleaseMutex();
        }

        public void SaveToXml() {

            this.fileMutex.WaitOne();
            try {

                // The file is rebuilt from scratch from the in-memory list each time, replacing
                // whatever it held before.
                XmlDocument tmpXmlReports = new XmlDocument();

                // <?xml version="1.0" encoding="utf-8"?>
                tmpXmlReports.AppendChild(tmpXmlReports.CreateXmlDeclaration("1.0", "utf-8", null));

                // <!-- Welmelio Synchronization Report Collection -->
                tmpXmlReports.AppendChild(tmpXmlReports.CreateComment("Welmelio Synchronization Report Collection"));

                // <reportList>
                tmpXmlReports.AppendChild(tmpXmlReports.CreateElement("reportList"));

                // Each pass removes the report with the earliest start; on ties, the first one in
                // list order goes. With 42 reports, two passes remove the two oldest. The removal
                // also shrinks the in-memory list.
                while (this.reports.Count > NumberOfReportsToKeep) {
                    SynchReport reportToRemove = this.reports[0];

                    foreach (SynchReport report in this.reports) {
                        if (report.StartTime < reportToRemove.StartTime) {
                            reportToRemove = report;
                        }
                    }

                    this.reports.Remove(reportToRemove);
                }

                // The remaining reports keep their list order, not start-time order.
                foreach (SynchReport report in this.reports) {
                    XmlElement xmlReport = report.GetXml(tmpXmlReports);
                    tmpXmlReports.DocumentElement.AppendChild(xmlReport);
                }

                // The cached document used by GetHTMLStream is not updated here.
                tmpXmlReports.Save(SettingsManager.DataPath + "SynchReports.xml");
                
            } catch (Exception ex) {
                Log.Instance.WriteLine(LogLevel.Info, "Fel i rapporhantering; " + ex.Message);
            }

            this.fileMutex.ReleaseMutex();
        }

        /// <summary>
        /// Returns null when nothing has been loaded or no report starts at or before dateOfReport.
        /// Otherwise it returns a stream at position 0 that the caller owns.
        /// </summary>
        public Stream GetHTMLStream(DateTime dateOfReport) {
            if ((this.xmlReports != null) && 
                (this.xmlReports.DocumentElement != null)) {
                MemoryStream stream = null;

                // Get the latest report before or at the specified dateOfReport
                DateTime latestReportStartTime = DateTime.MinValue.ToUniversalTime();
                XmlNode xmlReport = null;

                // Keeps the latest start not after dateOfReport. DateTime comparison ignores Kind,
                // so dateOfReport must hold UTC digits like the stored times. Because stored times
                // lack fractions, a start of 10:00:00.600 taken from GetReportDateTimes still
                // finds the stored 10:00:00. On equal start times, the first in the file wins.
                foreach (XmlNode xmlChild in this.xmlReports.DocumentElement.SelectNodes("child::report")) {

                    DateTime reportStartTime = DateTime.Parse(xmlChild["starttime"].InnerText + "Z").ToUniversalTime();
                    if ((reportStartTime > latestReportStartTime) &&
                        (reportStartTime <= dateOfReport)) {

                        latestReportStartTime = reportStartTime;
                        xmlReport = xmlChild; 
                    }                
                }

                // If a report was found. return a report.
                if (xmlReport != null) {

                    // If a report was found, transform the report to a HTML-stream
                    XmlDocument tmpXmlDoc = new XmlDocument();
                    // The report is copied into its own document, so the time edits below leave
                    // the cached collection untouched and the transform sees the report as the
                    // root.
                    XmlNode tmpXmlNode = tmpXmlDoc.ImportNode(xmlReport, true);
                    tmpXmlDoc.AppendChild(tmpXmlNode);

                    // Both time elements are optional in the copy; when present, their UTC text is
                    // rewritten as local time in the same format.
                    XmlNode xmlDateNode = tmpXmlDoc.DocumentElement.SelectSingleNode("child::starttime");
                    if (xmlDateNode != null) {

                        DateTime dateTime = DateTime.Parse(xmlDateNode.InnerText + "Z");                       
                        // Convert to localtime time only for presentation.
                        dateTime = dateTime.ToLocalTime();
                        xmlDateNode.InnerText = dateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                    }

                    xmlDateNode = tmpXmlDoc.DocumentElement.SelectSingleNode("child::endtime");
                    if (xmlDateNode != null) {

                        DateTime dateTime = DateTime.Parse(xmlDateNode.InnerText + "Z");

                        // Convert to localtime time only for presentation.
                        dateTime = dateTime.ToLocalTime();
                        xmlDateNode.InnerText = dateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                    }

                    XslCompiledTransform xslTransformer = new XslCompiledTransform();
                    XmlReaderSettings xslSettings = new XmlReaderSettings();
                    // DTD parsing is enabled for the stylesheet, which is read from embedded
                    // resource bytes.
                    xslSettings.DtdProcessing = DtdProcessing.Parse;

                    using (MemoryStream reportStylesheetFileStream = new MemoryStream(Welmelio.Common.Properties.Resources.reportStyleSheet)) {
                        xslTransformer.Load(XmlReader.Create(reportStylesheetFileStream, xslSettings));
                    }
                    
                    stream = new MemoryStream();

                    // Output settings come from the stylesheet's own xsl:output. Disposing the
                    // writer flushes into the stream, which stays open.
                    using (XmlWriter xmlWriter = XmlWriter.Create(stream, xslTransformer.OutputSettings)) {
                        xslTransformer.Transform(tmpXmlDoc, null, xmlWriter);
                    }

                    // Rewound so the caller reads from the start.
                    stream.Seek(0, SeekOrigin.Begin);
                }

                return stream;
            }

            return null;
        }

        public SynchReport GetLatestReport() {

            // try getting a report.
            SynchReport latestReport = new SynchReport(new DateTime(1990, 1, 1));

            // Starts from a placeholder report with a fixed early start that is not in the list.
            // The placeholder, which has no sections, is returned when the list is empty or no
            // report starts later, so the result is never null. Among equal latest starts, the
            // first in the list is kept.
            foreach (SynchReport report in this.reports) {
                if (report.StartTime.CompareTo(latestReport.StartTime) > 0) {
                    latestReport = report;
                }
            }

            return latestReport;
        }

    }
}
