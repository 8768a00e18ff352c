/*
 * Holds one result line of a report section: a description, the separator meant to join its
 * values, and the values as strings in order. It writes itself as a result element and reads the
 * same shape back.
 */
using System.Collections.Generic;
using System.Xml;

namespace Welmelio.Common.Report
{
    public class ReportResult
    {
        private string description;
        private string valueSeparator;
        private List<string> values;

        internal ReportResult(string description, string valueSeparator) {
            this.values = new List<string>();
            this.description = description;
            this.valueSeparator = valueSeparator; 
        }

        internal ReportResult(XmlElement xmlResult) {
            this.values = new List<string>();
            // The description and valueSeparator children must both be present. Values come only
            // from direct value children and keep their document order.
            this.description = xmlResult["description"].InnerText;
            this.valueSeparator = xmlResult["valueSeparator"].InnerText;
            foreach (XmlNode xmlValue in xmlResult.SelectNodes("child::value")) {
                this.values.Add(xmlValue.InnerText);
            }
        }

        /// <summary>
        /// Appends at the end, so the order of calls is the order written out.
        /// </summary>
        public void AddValue(string value) {
            this.values.Add(value);
        }

        /// <summary>
        /// Writes description, then valueSeparator, then one value element per stored value; a
        /// result with no values gets just the first two children.
        /// </summary>
        public XmlElement GetXml(XmlDocument xmlDocument) {

            XmlElement xmlResult = xmlDocument.CreateElement("result");
            XmlElement xmlChild = xmlDocument.CreateElement("description");
            xmlChild.InnerText = this.description;
            xmlResult.AppendChild(xmlChild);

            xmlChild = xmlDocument.CreateElement("valueSeparator");
            xmlChild.InnerText = this.valueSeparator;
            xmlResult.AppendChild(xmlChild);

            foreach (string value in this.values) {
                xmlChild = xmlDocument.CreateElement("value");
                xmlChild.InnerText = value;
                xmlResult.AppendChild(xmlChild);
            }

            return xmlResult;
        }

    }
}
