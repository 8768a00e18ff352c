using System;
using System.IO;
using System.Xml;
using Welmelio.Common.Security;

namespace Welmelio.Common.Settings
{
    /// <summary>
    /// The passwords of the users whose folders need their credentials, kept in one XML file
    /// (SettingsManager.getCredentialsPath()) as &lt;credentials&gt;&lt;user name=".."&gt;password&lt;/user&gt;.
    /// Names are matched without regard to case; passwords are encoded like those in Settings.xml.
    /// </summary>
    public class CredentialManager : IDisposable
    {
        private string path;
        private XmlDocument xmlDoc = new XmlDocument();

        public CredentialManager(string path)
        {
            this.path = path;
            if (File.Exists(path))
            {
                xmlDoc.Load(path);
            }
            else
            {
                xmlDoc.AppendChild(xmlDoc.CreateElement("credentials"));
            }
        }

        private XmlElement FindUser(string user)
        {
            foreach (XmlElement element in xmlDoc.DocumentElement.SelectNodes("user"))
            {
                if (string.Equals(element.GetAttribute("name"), user, StringComparison.OrdinalIgnoreCase))
                {
                    return element;
                }
            }
            return null;
        }

        public void setCredentials(string user, string password)
        {
            XmlElement element = FindUser(user);
            if (element == null)
            {
                element = xmlDoc.CreateElement("user");
                element.SetAttribute("name", user);
                xmlDoc.DocumentElement.AppendChild(element);
            }
            element.InnerText = StringCryptoHelper.EncodeString(password);
            xmlDoc.Save(path);
        }

        /// <returns>The stored password, or null when the user has none</returns>
        public string getPassword(string user)
        {
            XmlElement element = FindUser(user);
            return element == null ? null : StringCryptoHelper.DecodeString(element.InnerText);
        }

        public void Dispose()
        {
        }
    }
}
