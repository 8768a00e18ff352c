using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Welmelio.Common.LogSystem;
using Welmelio.Common.Security;
using Welmelio.Common.Settings;
namespace MSSQLExpressPlugin
{
	internal class DatabaseSettings
	{
		private readonly string filename;
		private readonly Dictionary<string, List<string>> listsettings = new Dictionary<string, List<string>>();
		/// <summary>
		/// Reading an unknown key creates and stores an empty list, so the key is written out by
		/// the next save().
		/// </summary>
		public List<string> getList(string key)
		{
			List<string> result;
			try
			{
				result = this.listsettings[key];
			}
			catch (Exception)
			{
				this.listsettings[key] = new List<string>();
				result = this.listsettings[key];
			}
			return result;
		}
		private readonly Dictionary<string, string> atomicsettings = new Dictionary<string, string>();
		public DatabaseSettings(string filename)
		{
			this.filename = filename;
			this.reload();
		}
		/// <summary>
		/// Values are merged into the existing dictionaries: atomic keys are overwritten, and the
		/// lists are read anew from the file.
		/// </summary>
		public void reload()
		{
			XmlDocument xmlDocument = new XmlDocument();
			if (!File.Exists(this.filename))
			{
				Log.Instance.WriteLine(LogLevel.DEBUG, "Kunde inte hitta konfigurationsfil till modulen för databaser, skapar en ny. " + this.filename);
				// Writes a file with current in-memory settings, so the Load below always finds a
				// file.
				this.save();
			}
			xmlDocument.Load(this.filename);
			this.listsettings.Clear();
			// LastChild is used as the root element because the XML declaration comes first.
			if (xmlDocument.LastChild["atomic"] != null)
			{
				XmlNodeList childNodes = xmlDocument.LastChild["atomic"].ChildNodes;
				foreach (XmlNode xmlNode in childNodes)
				{
					if (!(xmlNode.Name != "item") && xmlNode.Attributes != null)
					{
						// Stored values are kept encrypted; getAtom decrypts on read.
						this.atomicsettings[xmlNode.Attributes["name"].Value.Trim()] = xmlNode.InnerText.Trim();
					}
				}
			}
			foreach (XmlNode xmlNode2 in xmlDocument.LastChild.ChildNodes)
			{
				if (!(xmlNode2.Name != "list") && xmlNode2.Attributes != null)
				{
					List<string> list = this.getList(xmlNode2.Attributes["name"].Value);
					foreach (XmlNode xmlNode3 in xmlNode2.ChildNodes)
					{
						if (xmlNode3.Name == "item")
						{
							list.Add(xmlNode3.InnerText);
						}
					}
				}
			}
		}
		public void save()
		{
			XmlDocument xmlDocument = new XmlDocument();
			XmlDeclaration newChild = xmlDocument.CreateXmlDeclaration("1.0", "utf-8", null);
			XmlElement xmlElement = xmlDocument.CreateElement("conf");
			xmlDocument.InsertBefore(newChild, xmlDocument.DocumentElement);
			xmlDocument.AppendChild(xmlElement);
			XmlElement xmlElement2 = xmlDocument.CreateElement("atomic");
			xmlElement.AppendChild(xmlElement2);
			foreach (string current in this.atomicsettings.Keys)
			{
				XmlElement xmlElement3 = xmlDocument.CreateElement("item");
				xmlElement3.SetAttribute("name", current);
				xmlElement3.InnerText = this.atomicsettings[current];
				xmlElement2.AppendChild(xmlElement3);
			}
			foreach (string current2 in this.listsettings.Keys)
			{
				XmlElement xmlElement3 = xmlDocument.CreateElement("list");
				xmlElement.AppendChild(xmlElement3);
				xmlElement3.SetAttribute("name", current2);
				foreach (string current3 in this.listsettings[current2])
				{
					XmlElement xmlElement4 = xmlDocument.CreateElement("item");
					xmlElement4.InnerText = current3;
					xmlElement3.AppendChild(xmlElement4);
				}
			}
			xmlDocument.Save(this.filename);
		}
		public string getAtom(string key)
		{
			return this.getAtom(key, "");
		}
		/// <summary>
		/// Returns the plain text, while the stored value is encrypted; nothing is persisted until
		/// save().
		/// </summary>
		public string setAtom(string key, object o)
		{
			string text = o.ToString();
			this.atomicsettings[key] = StringCryptoHelper.EncryptString(SettingsManager.Crypto, text);
			return text;
		}
		public bool getAtomBool(string key)
		{
			bool result;
			try
			{
				result = bool.Parse(this.getAtom(key));
			}
			catch (Exception)
			{
				result = false;
			}
			return result;
		}
		/// <summary>
		/// A missing key or a value that fails to decrypt both yield defval.
		/// </summary>
		public string getAtom(string key, string defval)
		{
			string result;
			try
			{
				result = StringCryptoHelper.DecryptString(SettingsManager.Crypto, this.atomicsettings[key]);
			}
			catch (Exception)
			{
				result = defval;
			}
			return result;
		}
	}
}
