/*
 * Wraps one entry node of the information feed. The updated date is parsed once at construction,
 * while Title and Summary read their child elements from the kept node on every access, trimmed.
 */
using System;
using System.Xml;

namespace Welmelio.Common.InfoSystem
{
	/// <summary>
	/// Represents a single entry from the information feed
	/// </summary>
	public class FeedEntry
	{
		private DateTime updated;
		private XmlNode node;

		/// <summary>
		/// Instansierar ett informationsmeddelande baserat på en innehålls-node
		/// </summary>
		public FeedEntry(XmlNode entryNode)
		{
			// A missing "updated" child gives a NullReferenceException here, and unparsable text a
			// FormatException, so no entry is built.
			this.updated = DateTime.Parse(entryNode["updated"].InnerText);
			this.node = entryNode;
		}

		/// <summary>
		/// Mottagandedatum för informations feeden
		/// </summary>
		public DateTime Updated
		{
			get
			{
				return this.updated;
			}
		}

		/// <summary>
		/// Titel på informations feed
		/// </summary>
		public string Title
		{
			get
			{
				return this.node["title"].InnerText.Trim();
			}
		}

		/// <summary>
		/// Sammanfattning av information (strippade eventuella TAB karaktärer)
		/// </summary>
		public string Summary
		{
			get
			{
				string summary = this.node["summary"].InnerText;

				// Removes every tab, not only edge ones: "a\tb\t" becomes "ab"; other inner
				// whitespace is kept and only the ends are trimmed.
				while (summary.Contains("\t"))
				{
					int tabIndex = summary.IndexOf('\t');
					summary = summary.Remove(tabIndex, 1);
				}

				return summary.Trim();
			}
		}
	}
}
