/*
 * Groups the results and details of one part of a synchronization report and converts the group to
 * and from a section element. CreateResult and CreateDetail only build items. AppendResult and
 * AppendDetail attach them. GetXml writes name, description and then optional results and details
 * wrappers, which the XML constructor reads back. getDetailsByType lets the owning report gather
 * details of one kind across its sections.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;
using System.Xml.Xsl;

namespace Welmelio.Common.Report
{
    public class ReportSection
    {
        private string name;
        private string description;
        private List<ReportResult> results;
        private List<ReportDetail> details;

        internal ReportSection(string name, string description) {
            this.results = new List<ReportResult>();
            this.details = new List<ReportDetail>();
            this.name = name;
            this.description = description;
        }

        internal ReportSection(XmlElement xmlSection) {
            this.results = new List<ReportResult>();
            this.details = new List<ReportDetail>();

            // Name and description children are required. The results and details wrappers are
            // optional and skipped when absent, matching GetXml, which omits empty ones.
            this.name = xmlSection["name"].InnerText;
            this.description = xmlSection["description"].InnerText;

            if (xmlSection["results"] != null) {
                foreach (XmlNode xmlChildNode in xmlSection["results"].SelectNodes("child::result")) {
                    if (xmlChildNode is XmlElement) {
                        ReportResult result = new ReportResult((XmlElement)xmlChildNode);
                        this.results.Add(result);
                    }
                }
            }

            if (xmlSection["details"] != null) {

                // Extract the XPath-expressions interesting to use. Otherwise we only end up with a general list of childnode (could be comments too).

                // Create an expression; (self::information or self::warning or self::error)
                // Retrieve the expression with reflection, to enable future expansion with new DetailType new enum-values. 
                Type typeDetailType = typeof(ReportDetail.DetailType);
                // Every public static field of an enum is one of its named constants, aliases
                // included, so this yields self::information or self::warning or self::error or
                // self::failure or self::errormessage, in the order reflection returns the fields.
                string XPathExpression = string.Empty;
                foreach (FieldInfo FieldInfo in typeDetailType.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy)) {
                    XPathExpression = XPathExpression + "self::" + FieldInfo.Name.ToLower() + " or ";
                }
                if (XPathExpression != string.Empty) {
                    XPathExpression = XPathExpression.Remove(XPathExpression.Length - 4); // Remove last " or ".
                }             

                // Only element children whose name matches a DetailType name become details, so
                // comments and unknown elements are skipped. The XPath test is case-sensitive, so
                // only lower-case names qualify here even though the ReportDetail constructor
                // accepts any case.
                foreach (XmlNode xmlChild in xmlSection["details"].SelectNodes("child::*[" + XPathExpression + "]")) {
                    if (xmlChild is XmlElement) {
                        ReportDetail detail = new ReportDetail((XmlElement)xmlChild);
                        this.details.Add(detail);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a result without adding it to this section. Each value is stored through
        /// ToString, so a null value throws; no values gives an empty result.
        /// </summary>
        public ReportResult CreateResult(string description, string valueSeparator, params object[] values) {
            ReportResult result = new ReportResult(description, valueSeparator);

            foreach (object val in values) {
                result.AddValue(val.ToString());
            }

            return result;
        }

        /// <summary>
        /// Only constructs the detail; it appears in the output after AppendDetail.
        /// </summary>
        public ReportDetail CreateDetail(ReportDetail.DetailType type, ReportDetail.SeverityLevel severity, int code, string description, string details) {

            ReportDetail detail = new ReportDetail(type, severity, code, description, details);
            return detail;
        }


        /// <summary>
        /// Duplicates are allowed, so a result appended twice is written twice.
        /// </summary>
        public void AppendResult(ReportResult result) {
            this.results.Add(result);
        }

        public void AppendDetail(ReportDetail detail) {
            this.details.Add(detail);
        }

        public XmlElement GetXml(XmlDocument xmlDocument) {

            // Results come before details, and each wrapper appears only when it has entries. For
            // example, a section with one detail and no results writes name, description and a
            // details wrapper only.
            XmlElement xmlReportSection = xmlDocument.CreateElement("section");

            XmlElement xmlTmp = xmlDocument.CreateElement("name");
            xmlTmp.InnerText = this.name;
            xmlReportSection.AppendChild(xmlTmp);

            xmlTmp = xmlDocument.CreateElement("description");
            xmlTmp.InnerText = this.description;
            xmlReportSection.AppendChild(xmlTmp);


            if (this.results.Count > 0) {

                xmlTmp = xmlDocument.CreateElement("results");

                foreach (ReportResult result in this.results) {
                    XmlElement xmlResult = result.GetXml(xmlDocument);
                    xmlTmp.AppendChild(xmlResult);
                }

                xmlReportSection.AppendChild(xmlTmp);
            }

            if (this.details.Count > 0) {
                xmlTmp = xmlDocument.CreateElement("details");

                foreach (ReportDetail detail in this.details) {
                    XmlElement xmlDetail = detail.GetXml(xmlDocument);
                    xmlTmp.AppendChild(xmlDetail);
                }

                xmlReportSection.AppendChild(xmlTmp);

            }

            return xmlReportSection;
        }

        /// <summary>
        /// Builds a fresh list by comparing enum values, so asking for Error also returns details
        /// created as Failure or ErrorMessage; the order within the section is kept.
        /// </summary>
        internal IEnumerable<ReportDetail> getDetailsByType(ReportDetail.DetailType expectedDetailType) {

            List<ReportDetail> listOfMatchingDetails = new List<ReportDetail>();

            foreach (ReportDetail detail in this.details) {
                ReportDetail.DetailType detailType = detail.GetDetailType();
                if (expectedDetailType.Equals(detailType)) {
                    listOfMatchingDetails.Add(detail);
                }
            }
            return listOfMatchingDetails;
        }

    }
}
