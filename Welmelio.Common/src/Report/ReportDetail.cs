/*
 * Represents one entry of a report section: its kind, severity, numeric code and two texts. It
 * converts to an XML element named after its kind and can be read back from one. The element holds
 * code, severity as an integer, description and details as children.
 */
using System;
using System.Xml;

namespace Welmelio.Common.Report
{
    public class ReportDetail
    {
        /// <summary>
        /// Failure and ErrorMessage are aliases of Error, so all three share the value 2 and
        /// compare equal.
        /// </summary>
        public enum DetailType
        {
            Information,
            Warning,
            Error, Failure = Error, ErrorMessage = Error
        }

        /// <summary>
        /// Each alias shares its level's value: Notice is Low (0), Error is Medium (1) and
        /// CriticalError is High (2).
        /// </summary>
        public enum SeverityLevel
        {
            Low, Notice = Low,
            Medium, Error = Medium,
            High, CriticalError = High
        }

        private DetailType type;
        private SeverityLevel severity; 
        private int code;
        private string description;
        private string details;

        internal ReportDetail(DetailType type, SeverityLevel severity, int code, string description, string details) {
            this.type = type;
            this.severity = severity;
            this.code = code;
            this.description = description;
            this.details = details;
        }

        internal DetailType GetDetailType() {
            return type;
        }

        internal ReportDetail(XmlElement xmlDetail) {
            // The element name is matched case-insensitively against the DetailType names, so the
            // lower-case names written by GetXml read back. Severity is cast from its stored
            // integer with no range check. Each of the four children must exist, or reading
            // InnerText from the missing element throws.
            this.type = (DetailType)Enum.Parse(typeof(DetailType), xmlDetail.Name, true);
            this.severity = (SeverityLevel)int.Parse(xmlDetail["severity"].InnerText);
            this.code = int.Parse(xmlDetail["code"].InnerText);
            this.description = xmlDetail["description"].InnerText;
            this.details = xmlDetail["details"].InnerText;            
        }

        public XmlElement GetXml(XmlDocument xmlDocument) {
            // For example, a Warning of Medium severity with code 5 becomes a warning element
            // holding code 5, severity 1, then description and details.
            XmlElement xmlDetail = xmlDocument.CreateElement(type.ToString().ToLower());

            XmlElement xmlTmp = xmlDocument.CreateElement("code");
            xmlTmp.InnerText = code.ToString();
            xmlDetail.AppendChild(xmlTmp);

            xmlTmp = xmlDocument.CreateElement("severity");
            xmlTmp.InnerText = ((int)severity).ToString();
            xmlDetail.AppendChild(xmlTmp);

            xmlTmp = xmlDocument.CreateElement("description");
            xmlTmp.InnerText = description;
            xmlDetail.AppendChild(xmlTmp);

            xmlTmp = xmlDocument.CreateElement("details");
            xmlTmp.InnerText = details;
            xmlDetail.AppendChild(xmlTmp);

            return xmlDetail;
        }

    }
}
