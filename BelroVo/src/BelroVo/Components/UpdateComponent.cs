/*
 * Holds a named update's version and files, marking it new when raised to a higher version.
 */
using System;
using System.Collections.Generic;

namespace BelroVo.Components
{
	public class UpdateComponent
	{
		private bool isNew;
		private Version version;
		public string Name;
		public List<FileComponent> FileList;

		public UpdateComponent(string name, Version version)
		{
			Name = name;
			this.version = version;
		}

		public bool IsNew
		{
			get
			{
				return isNew;
			}
		}

		public Version Version
		{
			get
			{
				return version;
			}
			set
			{
				// Equal or lower versions are ignored, so IsNew stays false until a strictly
				// higher one arrives.
				if (value > version)
				{
					isNew = true;
					version = value;
				}
			}
		}

		public int Size
		{
			get
			{
				long size = 0;
				foreach (var component in FileList)
				{
					size += component.Size;
				}
				return (int)size;
			}
		}
	}
}
