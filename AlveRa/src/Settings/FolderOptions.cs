/*
 * Bit flags that combine with |: each value is a distinct power of two, and None is zero.
 */
using System;

namespace AlveRa.Settings
{
	[Flags]
	public enum FolderOptions
	{
		None = 0,
		LocalFolder = 1,
		RemovableMedia = 2,
		NetworkFolder = 4,
		UnknownFolderType = 8,
		IncludeSubDirs = 16,
		RedirectedFolder = 32,
		RemotelyAdministered = 64
	}
}
