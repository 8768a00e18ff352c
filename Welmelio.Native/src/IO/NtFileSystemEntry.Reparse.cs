using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Welmelio.Native.IO {
	public partial class NtFileSystemEntry {
		private const UInt32 FILE_FLAG_OPEN_REPARSE_POINT = 0x00200000;
		private const UInt32 FSCTL_GET_REPARSE_POINT = 0x000900A8;
		private const UInt32 IO_REPARSE_TAG_MOUNT_POINT = 0xA0000003;
		private const UInt32 IO_REPARSE_TAG_SYMLINK = 0xA000000C;
		private const UInt32 SYMLINK_FLAG_RELATIVE = 1;
		private const Int32 MAXIMUM_REPARSE_DATA_BUFFER_SIZE = 16 * 1024;

		/// <summary>
		/// Reads the target of a junction or symbolic link into reparseTarget. Other reparse points,
		/// or one that cannot be opened, leave it null.
		/// </summary>
		internal unsafe void ResolveReparsePoint() {
			void* fh;
			Byte* buf;
			UInt16* names;
			Char* pathBuffer;
			UInt32 tag, returned = 0;
			String target;
			IntPtr h = Marshal.StringToHGlobalUni(NtFileSystem.NormalizePath(FullName));
			fh = NtFileSystemImports.CreateFileW((Char*)h.ToPointer(), 0, NtNativeWrapper.FILE_SHARE_READ | NtNativeWrapper.FILE_SHARE_WRITE, null, NtNativeWrapper.FILE_MODE_OPEN_EXISTING, NtNativeWrapper.FILE_FLAG_BACKUP_SEMANTICS | FILE_FLAG_OPEN_REPARSE_POINT, null);
			Marshal.FreeHGlobal(h);
			if(fh == (void*)NtNativeWrapper.FILE_HANDLE_INVALID) {
				return;
			}
			buf = (Byte*)NtFileSystemImports.malloc(MAXIMUM_REPARSE_DATA_BUFFER_SIZE);
			if(NtFileSystemImports.DeviceIoControl(fh, FSCTL_GET_REPARSE_POINT, null, 0, buf, MAXIMUM_REPARSE_DATA_BUFFER_SIZE, &returned, null) != NtNativeWrapper.FALSE) {
				// REPARSE_DATA_BUFFER: tag, data length, reserved, then the offsets and lengths (in
				// bytes) of the substitute and print names; a symbolic link has a flags word before
				// its path buffer.
				tag = *(UInt32*)buf;
				names = (UInt16*)(buf + 8);
				pathBuffer = null;
				if(tag == IO_REPARSE_TAG_MOUNT_POINT) {
					pathBuffer = (Char*)(buf + 16);
				} else if(tag == IO_REPARSE_TAG_SYMLINK) {
					pathBuffer = (Char*)(buf + 20);
				}
				if(pathBuffer != null) {
					// The print name is the target as a user writes it. Without one, the substitute
					// name is used with its \??\ prefix dropped.
					target = new String(pathBuffer, names[2] / 2, names[3] / 2);
					if(target.Length == 0) {
						target = new String(pathBuffer, names[0] / 2, names[1] / 2);
						if(target.StartsWith(@"\??\")) {
							target = target.Substring(4);
						}
					}
					if(tag == IO_REPARSE_TAG_SYMLINK && (*(UInt32*)(buf + 16) & SYMLINK_FLAG_RELATIVE) != 0) {
						target = Path.Combine(Path.GetDirectoryName(FullName), target);
					}
					reparseTarget = target;
				}
			}
			NtFileSystemImports.free(buf);
			NtFileSystemImports.CloseHandle(fh);
		}
	}
}
