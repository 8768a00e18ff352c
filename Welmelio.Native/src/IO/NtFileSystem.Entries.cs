/*
 * Reads file-system metadata through raw Win32 calls: whether a path exists, its volume root, one
 * entry's attributes, and a directory's entries. Each method copies the normalized path into a
 * native UTF-16 buffer, calls the import, saves any error code, and frees its buffers. Only after
 * that does ThrowLastError turn the saved code into an exception. Sizes are joined from their high
 * and low halves and FILETIMEs are packed into Int64 before an NtFileSystemEntry is built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace Welmelio.Native.IO {
	/// <summary>
	/// The sequential layout must match the native record that GetFileAttributesExW fills, so the
	/// field order cannot change.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct WIN32_FILE_ATTRIBUTE_DATA {
		public UInt32 dwFileAttributes;
		public FILETIME ftCreationTime;
		public FILETIME ftLastAccessTime;
		public FILETIME ftLastWriteTime;
		public UInt32 nFileSizeHigh;
		public UInt32 nFileSizeLow;
	}

	/// <summary>
	/// The fixed arrays keep the 260- and 14-character name buffers inside the struct, as the
	/// native find record does, so FindFirstFileW and FindNextFileW can write through one pointer.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	internal unsafe struct WIN32_FIND_DATAW {
		public UInt32 dwFileAttributes;
		public FILETIME ftCreationTime;
		public FILETIME ftLastAccessTime;
		public FILETIME ftLastWriteTime;
		public UInt32 nFileSizeHigh;
		public UInt32 nFileSizeLow;
		public UInt32 dwReserved0;
		public UInt32 dwReserved1;
		public fixed Char cFileName[260];
		public fixed Char cAlternateFileName[14];
	}

	public partial class NtFileSystem {
		private const UInt32 ERROR_FILE_NOT_FOUND = 2;
		private const UInt32 ERROR_NO_MORE_FILES = 18;
		/// <summary>
		/// Info level 0 asks GetFileAttributesExW for the standard attribute record above.
		/// </summary>
		private const Int32 GetFileExInfoStandard = 0;

		static private Int64 ToInt64(FILETIME fileTime) {
			// The low half is cast to UInt32 so a set top bit is not sign-extended over the high
			// half: high 1 with low 0x80000000 gives 0x180000000.
			return ((Int64)fileTime.dwHighDateTime << 32) | (UInt32)fileTime.dwLowDateTime;
		}

		static private void ThrowLastError(UInt32 err) {
			// Zero or negative values pass through as HRESULTs. A positive Win32 code is wrapped
			// as 0x8007xxxx, so 5 becomes 0x80070005, which ThrowExceptionForHR raises as
			// UnauthorizedAccessException.
			Marshal.ThrowExceptionForHR((Int32)err <= 0 ? (Int32)err : (Int32)((err & 0xFFFF) | 0x80070000));
		}

		static public unsafe Boolean Exists(String path) {
			IntPtr h = Marshal.StringToHGlobalUni(NormalizePath(path));
			UInt32 flAttributes = NtFileSystemImports.GetFileAttributesW((Char*)h.ToPointer());
			Marshal.FreeHGlobal(h);
			// Any failure yields INVALID_FILE_ATTRIBUTES, so a path that cannot be read, for
			// example because access is denied, also reports false.
			return flAttributes != NtNativeWrapper.INVALID_FILE_ATTRIBUTES;
		}

		/// <summary>
		/// The root of the volume the path lies on, with a trailing separator (C:\, \\server\share\),
		/// in the same form as the path: with the \\?\ prefix only if the path has it.
		/// </summary>
		static public unsafe String GetVolume(String path) {
			UInt32 err = NtNativeWrapper.NOERROR;
			String r = null;
			IntPtr h = Marshal.StringToHGlobalUni(NormalizePath(path));
			// 32768 characters holds the longest extended-length path. The count passed in is in
			// characters, and the buffer must go back through free, not FreeHGlobal.
			Char* buf = (Char*)NtFileSystemImports.malloc(32768 * sizeof(Char));
			if(NtFileSystemImports.GetVolumePathNameW((Char*)h.ToPointer(), buf, 32768) == NtNativeWrapper.FALSE) {
				// The error is read before free and FreeHGlobal run, and it is thrown only after
				// both buffers are released.
				err = NtFileSystemImports.GetLastError();
			} else {
				r = new String(buf);
			}
			NtFileSystemImports.free(buf);
			Marshal.FreeHGlobal(h);
			if(err != NtNativeWrapper.NOERROR) {
				ThrowLastError(err);
			}
			return path.StartsWith(@"\\?\") ? r : DeNormalizePath(r);
		}

		/// <summary>
		/// Returns null when the path cannot be read, e.g. because it does not exist.
		/// </summary>
		static public unsafe NtFileSystemEntry GetFileSystemEntry(String path) {
			WIN32_FILE_ATTRIBUTE_DATA data;
			NtFileSystemEntry r = null;
			IntPtr h = Marshal.StringToHGlobalUni(NormalizePath(path));
			// A nonzero return means success. On failure no error code is read, and the method
			// returns null.
			if(NtFileSystemImports.GetFileAttributesExW((Char*)h.ToPointer(), GetFileExInfoStandard, &data) != NtNativeWrapper.FALSE) {
				// The entry keeps the caller's path, not the normalized one. A high half of 1 with
				// a low half of 16 gives a size of 4294967312.
				r = new NtFileSystemEntry(path, ((Int64)data.nFileSizeHigh << 32) | data.nFileSizeLow, NtNativeWrapper.GetFileAttributesW(data.dwFileAttributes), ToInt64(data.ftCreationTime), ToInt64(data.ftLastAccessTime), ToInt64(data.ftLastWriteTime));
			}
			Marshal.FreeHGlobal(h);
			return r;
		}

		static public List<NtFileSystemEntry> GetFileSystemEntries(String path) {
			// Lists both files and directories.
			return GetFileSystemEntries(path, true, true);
		}

		/// <summary>
		/// Lists the files and/or directories directly in path, with full names and without . and
		/// ... Errors other than an empty listing are thrown (access denied as
		/// UnauthorizedAccessException).
		/// </summary>
		static public unsafe List<NtFileSystemEntry> GetFileSystemEntries(String path, Boolean includeFiles, Boolean includeDirectories) {
			List<NtFileSystemEntry> list = new List<NtFileSystemEntry>();
			WIN32_FIND_DATAW data;
			UInt32 err;
			void* fh;
			String name;
			Boolean isDirectory;
			// The separator is added so the pattern and each full name join cleanly: C:\data
			// becomes C:\data\, the search pattern is C:\data\*, and an entry becomes
			// C:\data\a.txt.
			if(!path.EndsWith(Path.DirectorySeparatorChar.ToString()) && !path.EndsWith(Path.AltDirectorySeparatorChar.ToString())) {
				path += Path.DirectorySeparatorChar;
			}
			IntPtr h = Marshal.StringToHGlobalUni(NormalizePath(path + "*"));
			fh = NtFileSystemImports.FindFirstFileW((Char*)h.ToPointer(), &data);
			// The error is taken straight after FindFirstFileW, before FreeHGlobal can run.
			err = fh == (void*)NtNativeWrapper.FILE_HANDLE_INVALID ? NtFileSystemImports.GetLastError() : NtNativeWrapper.NOERROR;
			Marshal.FreeHGlobal(h);
			if(fh == (void*)NtNativeWrapper.FILE_HANDLE_INVALID) {
				// ERROR_FILE_NOT_FOUND means nothing matched, so an empty list is returned. Any
				// other code throws.
				if(err != ERROR_FILE_NOT_FOUND) {
					ThrowLastError(err);
				}
				return list;
			}
			// A do-while is used because FindFirstFileW has already filled data with the first
			// entry.
			do {
				// The String constructor reads the fixed buffer up to its null terminator.
				name = new String(data.cFileName);
				isDirectory = (data.dwFileAttributes & NtNativeWrapper.FILE_ATTRIBUTE_DIRECTORY) != 0;
				if(name != "." && name != ".." && (isDirectory ? includeDirectories : includeFiles)) {
					list.Add(new NtFileSystemEntry(path + name, ((Int64)data.nFileSizeHigh << 32) | data.nFileSizeLow, NtNativeWrapper.GetFileAttributesW(data.dwFileAttributes), ToInt64(data.ftCreationTime), ToInt64(data.ftLastAccessTime), ToInt64(data.ftLastWriteTime)));
				}
			} while(NtFileSystemImports.FindNextFileW(fh, &data) != NtNativeWrapper.FALSE);
			// The loop ends when FindNextFileW returns FALSE. The handle is closed before any
			// throw. Only ERROR_NO_MORE_FILES counts as a normal end; any other code discards the
			// entries already read.
			err = NtFileSystemImports.GetLastError();
			NtFileSystemImports.FindClose(fh);
			if(err != ERROR_NO_MORE_FILES) {
				ThrowLastError(err);
			}
			return list;
		}
	}
}
