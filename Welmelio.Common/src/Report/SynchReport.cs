/*
 * Represents one synchronization run: its start and end time in UTC and an ordered list of
 * sections. Sections are built with CreateSection, filled, and then attached with
 * AppendReportSection. GetXml writes a report element with starttime, endtime and the sections,
 * and the XML constructor reads that shape back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace Welmelio.Common.Report
{
    public class SynchReport
    {
        private DateTime startTime;
        private DateTime endTime;
        private List<ReportSection> sections;

        internal SynchReport(DateTime start) {
            // End equals start until the manager stamps the end time when the report is added.
            this.startTime = this.endTime = start;
            this.sections = new List<ReportSection>();
        }

        internal SynchReport(XmlElement xmlElement) {
            this.sections = new List<ReportSection>();
            // DateTime.Parse reads the trailing Z as UTC and returns the local equivalent, so
            // ToUniversalTime turns it back into the UTC value that GetXml wrote.
            this.startTime = DateTime.Parse(xmlElement["starttime"].InnerText + "Z").ToUniversalTime();
            this.endTime = DateTime.Parse(xmlElement["endtime"].InnerText + "Z").ToUniversalTime();

            // Only direct section children are read, in document order.
            foreach (XmlNode xmlChildNode in xmlElement.SelectNodes("child::section")) {
                if (xmlChildNode is XmlElement) {
                    ReportSection section = new ReportSection((XmlElement)xmlChildNode);
                    this.sections.Add(section);
                }
            }
        }

        public DateTime StartTime {
            get { return this.startTime; }
        }

        internal DateTime EndTime {
            get { return this.endTime; }
            set { this.endTime = value; }
        }

        public ReportSection CreateSection(string name) {
            // Passes a null description.
            return CreateSection(name, null);
        }

        public ReportSection CreateSection(string name, string description) {
            // The section is not attached; call AppendReportSection to include it.
            ReportSection section = new ReportSection(name, description);
            return section;
        }

        public void AppendReportSection(ReportSection section) {
            this.sections.Add(section);
        }

        public XmlElement GetXml(XmlDocument xmlDocument) {
            XmlElement xmlReport = xmlDocument.CreateElement("report");
            
            XmlElement xmlChild = xmlDocument.CreateElement("starttime");
            // Times are written without zone or fractions, so 14:05:09.750 is stored as 14:05:09.
            // When the time came from DateTime.UtcNow, these are the UTC digits.
            xmlChild.InnerText = this.startTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            xmlReport.AppendChild(xmlChild);

            xmlChild = xmlDocument.CreateElement("endtime");
            xmlChild.InnerText = this.endTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            xmlReport.AppendChild(xmlChild);

            foreach (ReportSection section in sections) {
                xmlChild = section.GetXml(xmlDocument);
                xmlReport.AppendChild(xmlChild);
            }

            return xmlReport;
        }

               
        /// <summary>
        /// Collects matching details section by section in order; a report with no sections gives
        /// an empty list.
        /// </summary>
        public List<ReportDetail> getDetailsByType(ReportDetail.DetailType detailType) {

            List<ReportDetail> returnList = new List<ReportDetail>();

            foreach (ReportSection section in this.sections) {
                returnList.AddRange(section.getDetailsByType(detailType));
            }

            return returnList;
        }

       
    }
}
