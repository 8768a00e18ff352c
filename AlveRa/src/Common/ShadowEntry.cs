/*
 * Represents one remote file stored under a shadow name, which is the real name with SHADOW_PREFIX
 * in front, and converts names between the two forms. The constructor reads a file node's decoded
 * name, fileListId, date and checksum attributes, and throws ArgumentException when the name lacks
 * the prefix.
 */
using System;
using System.Xml;

using Welmelio.Common.Communication;
using Welmelio.Common.LogSystem;
using Welmelio.Common.Security;

namespace AlveRa.Common
{
	internal class ShadowEntry
	{
		internal const string SHADOW_PREFIX = "$$WELMELIO_SHADOW_FILE$$";

		public ulong FileID;
		public string FileName;
		public DateTime SynchDateUtc;
		public string Hash;

		public ShadowEntry(XmlNode shadowXml)
		{
			string fileName = StringCryptoHelper.DecodeString(shadowXml.Attributes["name"].Value);

			if (fileName.StartsWith(SHADOW_PREFIX))
			{
				this.FileName = fileName.Substring(SHADOW_PREFIX.Length);
				this.FileID = ulong.Parse(shadowXml.Attributes["fileListId"].Value);
				// Appending Z makes the stored date parse as UTC; Parse returns it as local time
				// and ToUniversalTime turns it back into UTC.
				this.SynchDateUtc = DateTime.Parse(shadowXml.Attributes["date"].Value + "Z").ToUniversalTime();
				this.Hash = shadowXml.Attributes["checksum"].Value;
			}
			else
			{
				throw new ArgumentException("XmlNode is not a shadow node", "shadowXml");
			}
		}

		public static bool IsShadow(string fileName)
		{
			return fileName.StartsWith(SHADOW_PREFIX);
		}

		/// <summary>
		/// Adding the prefix is idempotent: a name that already has it comes back unchanged.
		/// </summary>
		public static string GetShadowName(string fileName)
		{
			if (IsShadow(fileName))
				return fileName;

			return SHADOW_PREFIX + fileName;
		}

		public static string GetFileName(string shadowName)
		{
			if (IsShadow(shadowName))
				return shadowName.Substring(SHADOW_PREFIX.Length);

			return shadowName;
		}
	}
}
