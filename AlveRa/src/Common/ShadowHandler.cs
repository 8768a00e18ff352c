/*
 * Tracks shadow copies in a remote file list and rewrites such lists so that shadows show under
 * their real names. The constructor keeps a ShadowEntry for every complete file node whose decoded
 * name has the shadow prefix, and asks Communicator to delete the entry of every incomplete file
 * node. Lookups by real name then run against that in-memory list, and RemoveShadow deletes the
 * matching remote entry. PatchFileList works on its own and returns a patched clone, leaving the
 * given document untouched.
 */
using System;
using System.Collections.Generic;
using System.Xml;

using Welmelio.Common.Security;
using Welmelio.Common.Communication;
using Welmelio.Common.LogSystem;

namespace AlveRa.Common
{
	internal class ShadowHandler : IDisposable
	{
		List<ShadowEntry> shadowList;
		
		public ShadowHandler(XmlDocument fileList)
		{
			this.shadowList = new List<ShadowEntry>();
			foreach (XmlNode node in fileList.SelectNodes("descendant::file[@complete='true']"))
			{
				String fileName = StringCryptoHelper.DecodeString(node.Attributes["name"].Value);
				if (ShadowEntry.IsShadow(fileName))
				{
					this.shadowList.Add(new ShadowEntry(node));
				}
			}

			foreach (XmlNode node in fileList.SelectNodes("descendant::file[@complete='false']"))
			{
				try
				{
					Communicator.DeleteEntry(ulong.Parse(node.Attributes["fileListId"].Value));
				}
				catch (Exception)
				{
					// Someone else deleted the entry or we did...
				}
			}
		}

		public void Dispose()
		{
			shadowList.Clear();
		}

		/// <summary>
		/// Returns the fileListId of the first entry whose prefix-free name equals fileName using
		/// exact, case-sensitive comparison, or null when none does.
		/// </summary>
		public ulong? GetShadowFileID(String fileName)
		{
			ShadowEntry shadow = shadowList.Find(delegate(ShadowEntry entry)
			{
				if (entry.FileName == fileName)
					return true;
				else
					return false;
			});

			if (shadow != null)
			{
				return shadow.FileID;
			}

			return null;
		}

		public bool HasShadow(String fileName)
		{
			ShadowEntry shadow = shadowList.Find(delegate(ShadowEntry entry)
			{
				if (entry.FileName == fileName)
					return true;
				else
					return false;
			});

			if (shadow != null)
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Only CommunicationException is swallowed here; any other exception from the delete
		/// reaches the caller.
		/// </summary>
		public void RemoveShadow(String fileName)
		{
			ShadowEntry shadow = shadowList.Find(delegate(ShadowEntry entry)
			{
				if (entry.FileName == fileName)
					return true;
				else
					return false;
			});

			if (shadow != null)
			{
				try
				{
					Communicator.DeleteEntry(shadow.FileID);
				}
				catch (CommunicationException)
				{
					// Troligtvis har filen raderats av någon annan...
				}
			}
		}

		public static bool IsShadow(string fileName)
		{
			return ShadowEntry.IsShadow(fileName);
		}

		public static string GetShadowName(string fileName)
		{
			return ShadowEntry.GetShadowName(fileName);
		}

		public static string GetFileName(string shadowName)
		{
			return ShadowEntry.GetFileName(shadowName);
		}

		/// <summary>
		/// With singleFile true, only the first complete file node is considered, which suits a
		/// list fetched for one file; otherwise every shadow node is resolved against the node
		/// carrying its real name.
		/// </summary>
		public static XmlDocument PatchFileList(XmlDocument fileList, bool singleFile)
		{
			XmlDocument newXml = (XmlDocument)fileList.CloneNode(true);
			if (singleFile)
			{
				XmlNode node = newXml.SelectSingleNode("descendant::file[@complete='true']");
				if (node != null)
				{
					String fileName = StringCryptoHelper.DecodeString(node.Attributes["name"].Value);
					if (IsShadow(fileName))
					{
						node.Attributes["name"].Value = StringCryptoHelper.EncodeString(GetFileName(fileName));
						node.Attributes.Append(newXml.CreateAttribute("shadowed"));
						node.Attributes["shadowed"].Value = Boolean.TrueString;
					}
				}
			}
			else
			{
				// Enumerates the unchanged input while removing and renaming nodes in the clone,
				// so edits never disturb the loop; matching clone nodes are found again by their
				// encoded name.
				foreach (XmlNode node in fileList.SelectNodes("descendant::file[@complete='true']"))
				{
					String fileName = StringCryptoHelper.DecodeString(node.Attributes["name"].Value);
					if (IsShadow(fileName))
					{
						String originFileName = GetFileName(fileName);

						// This lookup has no complete filter, so any file node carrying the real
						// name counts as the origin.
						XmlNode originNode = newXml.SelectSingleNode("descendant::file[@name='" + StringCryptoHelper.EncodeString(originFileName) + "']");
						if (originNode != null)
						{
							DateTime shadowDate = DateTime.Parse(node.Attributes["date"].Value + "Z").ToUniversalTime();
							DateTime originDate = DateTime.Parse(originNode.Attributes["date"].Value + "Z").ToUniversalTime();

							// The newer copy wins. With the origin at 10:00 and the shadow at
							// 11:00, the origin node is removed and the shadow node takes its name
							// with shadowed="True". With equal dates the origin stays and the
							// shadow node is dropped.
							if (shadowDate > originDate)
							{
								originNode.ParentNode.RemoveChild(originNode);
								
								XmlNode newShadowNode = newXml.SelectSingleNode("descendant::file[@complete='true' and @name='" + StringCryptoHelper.EncodeString(fileName) + "']");
								if (newShadowNode != null)
								{
									newShadowNode.Attributes["name"].Value = StringCryptoHelper.EncodeString(originFileName);
									newShadowNode.Attributes.Append(newXml.CreateAttribute("shadowed"));
									newShadowNode.Attributes["shadowed"].Value = Boolean.TrueString;
								}
							}
							else
							{
								XmlNode newShadowNode = newXml.SelectSingleNode("descendant::file[@complete='true' and @name='" + node.Attributes["name"].Value + "']");
								if (newShadowNode != null)
								{
									newShadowNode.ParentNode.RemoveChild(newShadowNode);
								}							
							}
						}
						else
						{
							// No origin node exists, so the shadow node simply takes the real name
							// and is marked shadowed.
							XmlNode newShadowNode = newXml.SelectSingleNode("descendant::file[@complete='true' and @name='" + node.Attributes["name"].Value + "']");
							if (newShadowNode != null)
							{
								newShadowNode.Attributes["name"].Value = StringCryptoHelper.EncodeString(originFileName);
								newShadowNode.Attributes.Append(newXml.CreateAttribute("shadowed"));
								newShadowNode.Attributes["shadowed"].Value = Boolean.TrueString;
							}
						}
					}
				}
			}

			return newXml;
		}
	}
}
