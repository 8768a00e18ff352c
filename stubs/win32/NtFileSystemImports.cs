// Stand-in for the Win32 file calls that Welmelio.Native imports (kernel32 CreateFileW,
// Get/SetFileAttributes(Ex)W, SetFileTime, DeleteFileW, MoveFileExW, CreateDirectoryW,
// FindFirstFileW/FindNextFileW/FindClose, GetVolumePathNameW, DeviceIoControl, CloseHandle,
// GetLastError; msvcrt malloc/free), compiled in place of Welmelio.Native's NtFileSystemImports.Windows.cs when
// not building on Windows. The calls do the real work on the local (Linux) file system: the \\?\
// prefix is dropped and backslashes are taken as separators, as Win32 does. A file handle is one that
// Mono's FileStream accepts (Mono refuses a raw descriptor opened elsewhere): the file is opened by a
// FileStream, which then lets go of its handle. Failures set the Win32 error code GetLastError gives.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Welmelio.Native.IO {
	internal static unsafe class NtFileSystemImports {
		private const UInt32 ERROR_INVALID_FUNCTION = 1;
		private const UInt32 ERROR_FILE_NOT_FOUND = 2;
		private const UInt32 ERROR_PATH_NOT_FOUND = 3;
		private const UInt32 ERROR_ACCESS_DENIED = 5;
		private const UInt32 ERROR_INVALID_HANDLE = 6;
		private const UInt32 ERROR_NO_MORE_FILES = 18;
		private const UInt32 ERROR_GEN_FAILURE = 31;
		private const UInt32 ERROR_FILE_EXISTS = 80;
		private const UInt32 ERROR_INSUFFICIENT_BUFFER = 122;
		private const UInt32 ERROR_INVALID_NAME = 123;
		private const UInt32 ERROR_ALREADY_EXISTS = 183;
		private const UInt32 ERROR_NOT_A_REPARSE_POINT = 4390;
		private const UInt32 FILE_FLAG_OPEN_REPARSE_POINT = 0x00200000;
		private const UInt32 FSCTL_GET_REPARSE_POINT = 0x000900A8;
		private const UInt32 IO_REPARSE_TAG_SYMLINK = 0xA000000C;
		private const UInt32 MOVEFILE_REPLACE_EXISTING = 1;

		/// <summary>
		/// What a handle was opened on. A handle without a stream (a directory or a link itself)
		/// serves DeviceIoControl only; a find handle holds the names still to report.
		/// </summary>
		private class HandleInfo {
			public String Path;
			public Boolean Pseudo;
			public Queue<String> Found;
		}

		private static readonly Dictionary<IntPtr, HandleInfo> handles = new Dictionary<IntPtr, HandleInfo>();

		[ThreadStatic]
		private static UInt32 lastError;

		[DllImport("libc", EntryPoint = "readlink")]
		private static extern Int32 sys_readlink(String path, Byte[] buf, Int32 bufsiz);

		// ------ helpers ------

		private static String LocalPath(Char* p) {
			String path = new String(p);
			if(path.StartsWith(@"\\?\UNC\")) {
				path = @"\\" + path.Substring(8);
			} else if(path.StartsWith(@"\\?\")) {
				path = path.Substring(4);
			}
			return path.Replace('\\', '/');
		}

		private static String ReadLink(String path) {
			Byte[] buf = new Byte[4096];
			Int32 n = sys_readlink(path.TrimEnd('/'), buf, buf.Length);
			return n < 0 ? null : System.Text.Encoding.UTF8.GetString(buf, 0, n);
		}

		private static Int32 Fail(UInt32 err) {
			lastError = err;
			return 0;
		}

		private static UInt32 ErrorOf(Exception e) {
			if(e is FileNotFoundException) {
				return ERROR_FILE_NOT_FOUND;
			} else if(e is DirectoryNotFoundException) {
				return ERROR_PATH_NOT_FOUND;
			} else if(e is UnauthorizedAccessException) {
				return ERROR_ACCESS_DENIED;
			} else if(e is ArgumentException || e is NotSupportedException || e is PathTooLongException) {
				return ERROR_INVALID_NAME;
			} else if((e.HResult & 0xFFFF0000) == 0x80070000 && (e.HResult & 0xFFFF) != 0) {
				return (UInt32)(e.HResult & 0xFFFF);
			}
			return ERROR_GEN_FAILURE;
		}

		/// <summary>
		/// The error for a path that is not there: a missing parent folder is a path error.
		/// </summary>
		private static UInt32 NotFound(String path) {
			String parent = Path.GetDirectoryName(path.TrimEnd('/'));
			return String.IsNullOrEmpty(parent) || Directory.Exists(parent) ? ERROR_FILE_NOT_FOUND : ERROR_PATH_NOT_FOUND;
		}

		private static Boolean Present(String path) {
			return File.Exists(path) || Directory.Exists(path) || ReadLink(path) != null;
		}

		private static UInt32 Attributes(String path) {
			UInt32 attributes = 0;
			if(File.Exists(path) || Directory.Exists(path)) {
				attributes = (UInt32)File.GetAttributes(path);
			}
			if(ReadLink(path) != null) {
				attributes |= NtNativeWrapper.FILE_ATTRIBUTE_REPARSE_POINT;
			}
			// NORMAL stands only alone.
			if(attributes != NtNativeWrapper.FILE_ATTRIBUTE_NORMAL) {
				attributes &= ~NtNativeWrapper.FILE_ATTRIBUTE_NORMAL;
			}
			return attributes == 0 ? NtNativeWrapper.FILE_ATTRIBUTE_NORMAL : attributes;
		}

		private static void SetFileTime(FILETIME* fileTime, DateTime time) {
			Int64 t = time.ToFileTimeUtc();
			fileTime->dwLowDateTime = (Int32)(t & 0xFFFFFFFF);
			fileTime->dwHighDateTime = (Int32)(t >> 32);
		}

		/// <summary>
		/// Fills the fields WIN32_FIND_DATAW shares with WIN32_FILE_ATTRIBUTE_DATA, which come first
		/// in both.
		/// </summary>
		private static void Fill(WIN32_FILE_ATTRIBUTE_DATA* data, String path) {
			FileSystemInfo info = Directory.Exists(path) ? (FileSystemInfo)new DirectoryInfo(path) : new FileInfo(path);
			Int64 size = info is FileInfo && info.Exists ? ((FileInfo)info).Length : 0;
			data->dwFileAttributes = Attributes(path);
			if(info.Exists) {
				SetFileTime(&data->ftCreationTime, info.CreationTimeUtc);
				SetFileTime(&data->ftLastAccessTime, info.LastAccessTimeUtc);
				SetFileTime(&data->ftLastWriteTime, info.LastWriteTimeUtc);
			} else {
				data->ftCreationTime = data->ftLastAccessTime = data->ftLastWriteTime = new FILETIME();
			}
			data->nFileSizeHigh = (UInt32)(size >> 32);
			data->nFileSizeLow = (UInt32)(size & 0xFFFFFFFF);
		}

		private static void Fill(WIN32_FIND_DATAW* data, String path) {
			String name = Path.GetFileName(path);
			Fill((WIN32_FILE_ATTRIBUTE_DATA*)data, path);
			// dwReserved0 stays 0 even for a link, where Win32 puts the reparse tag when
			// FILE_ATTRIBUTE_REPARSE_POINT is set; the short name in cAlternateFileName is always
			// empty.
			data->dwReserved0 = 0;
			data->dwReserved1 = 0;
			for(Int32 i = 0; i < 260; i++) {
				data->cFileName[i] = i < name.Length && i < 259 ? name[i] : '\0';
			}
			data->cAlternateFileName[0] = '\0';
		}

		private static IntPtr Register(String path, Queue<String> found) {
			IntPtr h = Marshal.AllocHGlobal(1);
			lock(handles) {
				handles[h] = new HandleInfo { Path = path, Pseudo = true, Found = found };
			}
			return h;
		}

		private static HandleInfo Lookup(void* h) {
			HandleInfo info;
			lock(handles) {
				return handles.TryGetValue((IntPtr)h, out info) ? info : null;
			}
		}

		// ------ the stand-ins ------

		internal static UInt32 GetLastError() {
			return lastError;
		}

		internal static void* CreateFileW(Char* lpFileName, UInt32 dwDesiredAccess, UInt32 dwShareMode, void* lpSecurityAttributes, UInt32 dwCreationDisposition, UInt32 dwFlagsAndAttributes, void* hTemplateFile) {
			String path = LocalPath(lpFileName);
			FileAccess access;
			FileMode mode;
			FileStream fs;
			IntPtr h;
			try {
				// A link opened with FILE_FLAG_OPEN_REPARSE_POINT also needs
				// FILE_FLAG_BACKUP_SEMANTICS here and gets a handle without a stream, whereas
				// Win32 asks that flag only of directories and opens a link to a file without it.
				if(Directory.Exists(path) || ((dwFlagsAndAttributes & FILE_FLAG_OPEN_REPARSE_POINT) != 0 && ReadLink(path) != null)) {
					// Only backup semantics open a directory. Its handle cannot back a stream.
					if((dwFlagsAndAttributes & NtNativeWrapper.FILE_FLAG_BACKUP_SEMANTICS) == 0) {
						Fail(ERROR_ACCESS_DENIED);
						return (void*)NtNativeWrapper.FILE_HANDLE_INVALID;
					}
					return Register(path, null).ToPointer();
				}
				access = NtNativeWrapper.GetFileAccess(dwDesiredAccess);
				if(access == 0) {
					access = (dwDesiredAccess & NtNativeWrapper.GENERIC_ALL) != 0 ? FileAccess.ReadWrite : FileAccess.Read;
				}
				// An unknown disposition is taken as OPEN_EXISTING, where Win32 fails with
				// ERROR_INVALID_PARAMETER. When CREATE_ALWAYS or OPEN_ALWAYS meets an existing
				// file, Win32 sets ERROR_ALREADY_EXISTS on success, while this stub leaves the
				// last error as it was.
				switch(dwCreationDisposition) {
					case NtNativeWrapper.FILE_MODE_CREATE_NEW:
						mode = FileMode.CreateNew;
						break;
					case NtNativeWrapper.FILE_MODE_CREATE_ALWAYS:
						mode = FileMode.Create;
						break;
					case NtNativeWrapper.FILE_MODE_OPEN_ALWAYS:
						mode = FileMode.OpenOrCreate;
						break;
					case NtNativeWrapper.FILE_MODE_TRUNCATE_EXISTING:
						mode = FileMode.Truncate;
						break;
					default:
						mode = FileMode.Open;
						break;
				}
				if(mode == FileMode.CreateNew && Present(path)) {
					Fail(ERROR_FILE_EXISTS);
					return (void*)NtNativeWrapper.FILE_HANDLE_INVALID;
				}
				if((mode == FileMode.Open || mode == FileMode.Truncate) && !File.Exists(path)) {
					Fail(NotFound(path));
					return (void*)NtNativeWrapper.FILE_HANDLE_INVALID;
				}
				// lpSecurityAttributes, hTemplateFile and all of dwFlagsAndAttributes except the
				// two flags tested above are ignored, so, unlike on Win32, a new file gets none of
				// the requested attributes.
				fs = new FileStream(path, mode, access, (FileShare)(dwShareMode & 7));
				h = fs.SafeFileHandle.DangerousGetHandle();
				// The handle now belongs to the caller: the stream must neither close it nor keep it.
				fs.SafeFileHandle.SetHandleAsInvalid();
				GC.SuppressFinalize(fs);
				lock(handles) {
					handles[h] = new HandleInfo { Path = path, Pseudo = false };
				}
				return h.ToPointer();
			} catch(Exception e) {
				Fail(ErrorOf(e));
				return (void*)NtNativeWrapper.FILE_HANDLE_INVALID;
			}
		}

		internal static Int32 CloseHandle(void* hObject) {
			HandleInfo info = Lookup(hObject);
			if(info == null) {
				return Fail(ERROR_INVALID_HANDLE);
			}
			lock(handles) {
				handles.Remove((IntPtr)hObject);
			}
			if(info.Pseudo) {
				Marshal.FreeHGlobal((IntPtr)hObject);
			} else {
				new SafeFileHandle((IntPtr)hObject, true).Dispose();
			}
			return 1;
		}

		internal static UInt32 GetFileAttributesW(Char* lpFileName) {
			String path = LocalPath(lpFileName);
			try {
				if(!Present(path)) {
					Fail(NotFound(path));
					return NtNativeWrapper.INVALID_FILE_ATTRIBUTES;
				}
				return Attributes(path);
			} catch(Exception e) {
				Fail(ErrorOf(e));
				return NtNativeWrapper.INVALID_FILE_ATTRIBUTES;
			}
		}

		internal static Int32 GetFileAttributesExW(Char* lpFileName, Int32 fInfoLevelId, WIN32_FILE_ATTRIBUTE_DATA* lpFileInformation) {
			String path = LocalPath(lpFileName);
			try {
				if(!Present(path)) {
					return Fail(NotFound(path));
				}
				Fill(lpFileInformation, path);
				return 1;
			} catch(Exception e) {
				return Fail(ErrorOf(e));
			}
		}

		internal static Int32 SetFileAttributesW(Char* lpFileName, UInt32 dwFileAttributes) {
			String path = LocalPath(lpFileName);
			try {
				if(!Present(path)) {
					return Fail(NotFound(path));
				}
				File.SetAttributes(path, (FileAttributes)dwFileAttributes);
				return 1;
			} catch(Exception e) {
				return Fail(ErrorOf(e));
			}
		}

		internal static Int32 SetFileTime(void* hFile, FILETIME* lpCreationTime, FILETIME* lpLastAccessTime, FILETIME* lpLastWriteTime) {
			HandleInfo info = Lookup(hFile);
			if(info == null) {
				return Fail(ERROR_INVALID_HANDLE);
			}
			try {
				// Linux keeps no creation time that can be set; it is left as it is.
				if(lpLastAccessTime != null) {
					// The times go to whatever is now at the path recorded for the handle, not to
					// the opened file as on Win32, so a file moved or replaced since opening is
					// not the one changed.
					File.SetLastAccessTimeUtc(info.Path, DateTime.FromFileTimeUtc(*(Int64*)lpLastAccessTime));
				}
				if(lpLastWriteTime != null) {
					File.SetLastWriteTimeUtc(info.Path, DateTime.FromFileTimeUtc(*(Int64*)lpLastWriteTime));
				}
				return 1;
			} catch(Exception e) {
				return Fail(ErrorOf(e));
			}
		}

		internal static Int32 DeleteFileW(Char* lpFileName) {
			String path = LocalPath(lpFileName);
			try {
				if(Directory.Exists(path) && ReadLink(path) == null) {
					return Fail(ERROR_ACCESS_DENIED);
				}
				if(!Present(path)) {
					return Fail(NotFound(path));
				}
				File.Delete(path);
				return 1;
			} catch(Exception e) {
				return Fail(ErrorOf(e));
			}
		}

		internal static Int32 MoveFileExW(Char* lpExistingFileName, Char* lpNewFileName, UInt32 dwFlags) {
			String source = LocalPath(lpExistingFileName);
			String destination = LocalPath(lpNewFileName);
			try {
				if(!Present(source)) {
					return Fail(NotFound(source));
				}
				// Only MOVEFILE_REPLACE_EXISTING is read from dwFlags; other MoveFileEx flags,
				// such as MOVEFILE_COPY_ALLOWED or MOVEFILE_WRITE_THROUGH, have no effect.
				if(Present(destination)) {
					if((dwFlags & MOVEFILE_REPLACE_EXISTING) == 0 || Directory.Exists(destination)) {
						return Fail((dwFlags & MOVEFILE_REPLACE_EXISTING) == 0 ? ERROR_ALREADY_EXISTS : ERROR_ACCESS_DENIED);
					}
					File.Delete(destination);
				}
				if(Directory.Exists(source)) {
					Directory.Move(source, destination);
				} else {
					File.Move(source, destination);
				}
				return 1;
			} catch(Exception e) {
				return Fail(ErrorOf(e));
			}
		}

		internal static Int32 CreateDirectoryW(Char* lpPathName, void* lpSecurityAttributes) {
			String path = LocalPath(lpPathName);
			String parent = Path.GetDirectoryName(path.TrimEnd('/'));
			try {
				if(Present(path)) {
					return Fail(ERROR_ALREADY_EXISTS);
				}
				if(!String.IsNullOrEmpty(parent) && !Directory.Exists(parent)) {
					return Fail(ERROR_PATH_NOT_FOUND);
				}
				Directory.CreateDirectory(path);
				return 1;
			} catch(Exception e) {
				return Fail(ErrorOf(e));
			}
		}

		internal static void* FindFirstFileW(Char* lpFileName, WIN32_FIND_DATAW* lpFindFileData) {
			String pattern = LocalPath(lpFileName);
			String directory = Path.GetDirectoryName(pattern);
			Queue<String> found;
			try {
				if(String.IsNullOrEmpty(directory)) {
					directory = ".";
				}
				if(!Directory.Exists(directory)) {
					Fail(ERROR_PATH_NOT_FOUND);
					return (void*)NtNativeWrapper.FILE_HANDLE_INVALID;
				}
				// Win32 also reports . and .. when the pattern matches them;
				// Directory.GetFileSystemEntries gives neither, so callers never see those two
				// entries here.
				found = new Queue<String>(Directory.GetFileSystemEntries(directory, Path.GetFileName(pattern)));
				if(found.Count == 0) {
					Fail(ERROR_FILE_NOT_FOUND);
					return (void*)NtNativeWrapper.FILE_HANDLE_INVALID;
				}
				Fill(lpFindFileData, found.Dequeue());
				return Register(directory, found).ToPointer();
			} catch(Exception e) {
				Fail(ErrorOf(e));
				return (void*)NtNativeWrapper.FILE_HANDLE_INVALID;
			}
		}

		internal static Int32 FindNextFileW(void* hFindFile, WIN32_FIND_DATAW* lpFindFileData) {
			HandleInfo info = Lookup(hFindFile);
			if(info == null || info.Found == null) {
				return Fail(ERROR_INVALID_HANDLE);
			}
			// An entry removed since the listing was taken is skipped.
			while(info.Found.Count > 0) {
				String path = info.Found.Dequeue();
				if(Present(path)) {
					Fill(lpFindFileData, path);
					return 1;
				}
			}
			return Fail(ERROR_NO_MORE_FILES);
		}

		internal static Int32 FindClose(void* hFindFile) {
			return CloseHandle(hFindFile);
		}

		/// <summary>
		/// The mount point the path lies under stands for its volume, with a trailing separator.
		/// </summary>
		internal static Int32 GetVolumePathNameW(Char* lpszFileName, Char* lpszVolumePathName, UInt32 cchBufferLength) {
			String path, best = "/";
			try {
				path = Path.GetFullPath(LocalPath(lpszFileName)).TrimEnd('/') + "/";
				foreach(String line in File.ReadAllLines("/proc/self/mounts")) {
					String[] fields = line.Split(' ');
					String mount = fields.Length > 1 ? fields[1].Replace(@"\040", " ").TrimEnd('/') + "/" : "/";
					if(path.StartsWith(mount) && mount.Length > best.Length) {
						best = mount;
					}
				}
			} catch(Exception e) {
				return Fail(ErrorOf(e));
			}
			if(best.Length + 1 > cchBufferLength) {
				return Fail(ERROR_INSUFFICIENT_BUFFER);
			}
			for(Int32 i = 0; i < best.Length; i++) {
				lpszVolumePathName[i] = best[i];
			}
			lpszVolumePathName[best.Length] = '\0';
			return 1;
		}

		/// <summary>
		/// Only FSCTL_GET_REPARSE_POINT: a symbolic link is reported as a Win32 symbolic link whose
		/// substitute and print names are both the link's target.
		/// </summary>
		internal static Int32 DeviceIoControl(void* hDevice, UInt32 dwIoControlCode, void* lpInBuffer, UInt32 nInBufferSize, void* lpOutBuffer, UInt32 nOutBufferSize, UInt32* lpBytesReturned, void* lpOverlapped) {
			HandleInfo info = Lookup(hDevice);
			String target;
			Byte* buf = (Byte*)lpOutBuffer;
			UInt16 length;
			if(info == null) {
				return Fail(ERROR_INVALID_HANDLE);
			}
			if(dwIoControlCode != FSCTL_GET_REPARSE_POINT) {
				return Fail(ERROR_INVALID_FUNCTION);
			}
			if((target = ReadLink(info.Path)) == null) {
				return Fail(ERROR_NOT_A_REPARSE_POINT);
			}
			// Both names are the Linux target unchanged, with forward slashes and without the \??\
			// prefix that an absolute NTFS link has; the relative flag (1) is set for any target
			// that does not start with /.
			length = (UInt16)(target.Length * 2);
			if(nOutBufferSize < 20 + 2 * length) {
				return Fail(ERROR_INSUFFICIENT_BUFFER);
			}
			*(UInt32*)buf = IO_REPARSE_TAG_SYMLINK;
			*(UInt16*)(buf + 4) = (UInt16)(12 + 2 * length);
			*(UInt16*)(buf + 6) = 0;
			*(UInt16*)(buf + 8) = 0;
			*(UInt16*)(buf + 10) = length;
			*(UInt16*)(buf + 12) = length;
			*(UInt16*)(buf + 14) = length;
			*(UInt32*)(buf + 16) = target.StartsWith("/") ? 0u : 1u;
			for(Int32 i = 0; i < target.Length; i++) {
				((Char*)(buf + 20))[i] = target[i];
				((Char*)(buf + 20 + length))[i] = target[i];
			}
			*lpBytesReturned = (UInt32)(20 + 2 * length);
			return 1;
		}

		internal static void* malloc(Int32 size) {
			return Marshal.AllocHGlobal(size).ToPointer();
		}

		internal static void free(void* memblock) {
			Marshal.FreeHGlobal((IntPtr)memblock);
		}
	}
}
