/*
 * Keeps plugin settings in an XML file whose "conf" root holds one "atomic" element of named items
 * and any number of named "list" elements of items. The constructor loads the file, creating it
 * first when it is absent. Single values are held encrypted in memory and on disk and are
 * decrypted on read, while list values stay plain text. Changes live only in memory until save()
 * rewrites the whole file.
 */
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
		/// A missing key adds an empty list under that key and returns it, so callers can add to
		/// the result directly and the next save() writes the new list.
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
				// Writing the current, possibly empty, settings first lets the Load below succeed
				// on a new file.
				this.save();
			}
			xmlDocument.Load(this.filename);
			// Clearing before getList makes each list start empty; two list elements with the same
			// name append into one list.
			this.listsettings.Clear();
			if (xmlDocument.LastChild["atomic"] != null)
			{
				XmlNodeList childNodes = xmlDocument.LastChild["atomic"].ChildNodes;
				foreach (XmlNode itemNode in childNodes)
				{
					if (!(itemNode.Name != "item") && itemNode.Attributes != null)
					{
						// The stored text is the encrypted form that getAtom decrypts later, so it
						// is kept as read and only trimmed.
						this.atomicsettings[itemNode.Attributes["name"].Value.Trim()] = itemNode.InnerText.Trim();
					}
				}
			}
			foreach (XmlNode listNode in xmlDocument.LastChild.ChildNodes)
			{
				if (!(listNode.Name != "list") && listNode.Attributes != null)
				{
					List<string> list = this.getList(listNode.Attributes["name"].Value);
					foreach (XmlNode itemNode in listNode.ChildNodes)
					{
						if (itemNode.Name == "item")
						{
							list.Add(itemNode.InnerText);
						}
					}
				}
			}
		}
		public void save()
		{
			XmlDocument xmlDocument = new XmlDocument();
			XmlDeclaration declaration = xmlDocument.CreateXmlDeclaration("1.0", "utf-8", null);
			XmlElement root = xmlDocument.CreateElement("conf");
			xmlDocument.InsertBefore(declaration, xmlDocument.DocumentElement);
			xmlDocument.AppendChild(root);
			XmlElement atomic = xmlDocument.CreateElement("atomic");
			root.AppendChild(atomic);
			foreach (string key in this.atomicsettings.Keys)
			{
				XmlElement item = xmlDocument.CreateElement("item");
				item.SetAttribute("name", key);
				item.InnerText = this.atomicsettings[key];
				atomic.AppendChild(item);
			}
			foreach (string key in this.listsettings.Keys)
			{
				XmlElement list = xmlDocument.CreateElement("list");
				root.AppendChild(list);
				list.SetAttribute("name", key);
				foreach (string value in this.listsettings[key])
				{
					XmlElement item = xmlDocument.CreateElement("item");
					item.InnerText = value;
					list.AppendChild(item);
				}
			}
			xmlDocument.Save(this.filename);
		}
		public string getAtom(string key)
		{
			return this.getAtom(key, "");
		}
		/// <summary>
		/// Stores the encrypted text of o.ToString() but returns the plain text; nothing reaches
		/// disk until save().
		/// </summary>
		public string setAtom(string key, object o)
		{
			string value = o.ToString();
			this.atomicsettings[key] = StringCryptoHelper.EncryptString(SettingsManager.Crypto, value);
			return value;
		}
		public bool getAtomBool(string key)
		{
			bool result;
			try
			{
				// bool.Parse accepts only "True" or "False" in any letter case; a missing key
				// gives "" and, like any other text, ends in false.
				result = bool.Parse(this.getAtom(key));
			}
			catch (Exception)
			{
				result = false;
			}
			return result;
		}
		public string getAtom(string key, string defval)
		{
			string result;
			try
			{
				// A missing key and a value that fails to decrypt both return defval.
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
