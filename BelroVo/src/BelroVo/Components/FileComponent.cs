/*
 * Builds a file entry from an XML element: the element's text is the name, its attributes give
 * size and architecture, and the platform comes from the parent element's type attribute.
 */
using System.Xml;
using System;

namespace BelroVo.Components
{
	public class FileComponent
	{
		public string Name;
		public long Size;
		public Platform Platform;
		public Architecture Architecture;
		public bool Restart;
        public string ServiceName;
        public bool IsService
        {
            get
            {
                // True when ServiceName is set, which the XML constructor does only if a service
                // attribute exists.
                return ServiceName != null;
            }
        }
        public bool RestartSelf;

        public FileComponent()
		{
		}

		public FileComponent(XmlNode fileNode)
		{
			Name = fileNode.InnerText;
			Size = long.Parse(fileNode.Attributes["size"].Value);
			Architecture = (Architecture)Enum.Parse(typeof (Architecture), fileNode.Attributes["arch"].Value);
            Platform =
                (Platform) Enum.Parse(typeof (Platform), fileNode.ParentNode.Attributes["type"].Value);
            // A missing restart or self attribute means false, while a present one must read true
            // or false or bool.Parse throws.
            Restart = fileNode.Attributes["restart"] != null ? bool.Parse(fileNode.Attributes["restart"].Value) : false;
            ServiceName = fileNode.Attributes["service"] != null ? fileNode.Attributes["service"].Value : null;
            RestartSelf = fileNode.Attributes["self"] != null ? bool.Parse(fileNode.Attributes["self"].Value) : false;
		}
	}
}
