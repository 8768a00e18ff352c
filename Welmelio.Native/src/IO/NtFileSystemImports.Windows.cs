/*
 * Declares the kernel32 and C runtime functions the native file code calls, all taking raw
 * pointers, and exposes the thread's last Win32 error. Win32 BOOL results come back as Int32,
 * where nonzero means success. Handles come back as void* and are compared with the invalid-handle
 * value by callers.
 */
using System;
using System.Runtime.InteropServices;

namespace Welmelio.Native.IO {
	/// <summary>
	/// The Win32 file calls NtFileSystem makes (Windows only; stubs/win32 stands in elsewhere).
	/// </summary>
	internal static unsafe class NtFileSystemImports {
		/// <summary>
		/// The error the last import below set (they are declared with SetLastError, so calls the
		/// runtime makes in between cannot overwrite it).
		/// </summary>
		internal static UInt32 GetLastError() {
			// Read it on the same thread directly after the failing import. The cast keeps the
			// DWORD code unchanged, so 18 stays 18.
			return (UInt32)Marshal.GetLastWin32Error();
		}

		/// <summary>
		/// The returned handle must be closed with CloseHandle.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true)]
		internal static extern void* CreateFileW(Char* lpFileName, UInt32 dwDesiredAccess, UInt32 dwShareMode, void* lpSecurityAttributes, UInt32 dwCreationDisposition, UInt32 dwFlagsAndAttributes, void* hTemplateFile);

		[DllImport("kernel32.dll", SetLastError = true)]
		internal static extern Int32 CloseHandle(void* hObject);

		/// <summary>
		/// Returns an attribute mask, or INVALID_FILE_ATTRIBUTES on any failure.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true)]
		internal static extern UInt32 GetFileAttributesW(Char* lpFileName);

		[DllImport("kernel32.dll", SetLastError = true)]
		internal static extern Int32 GetFileAttributesExW(Char* lpFileName, Int32 fInfoLevelId, WIN32_FILE_ATTRIBUTE_DATA* lpFileInformation);

		[DllImport("kernel32.dll", SetLastError = true)]
		internal static extern Int32 SetFileAttributesW(Char* lpFileName, UInt32 dwFileAttributes);

		/// <summary>
		/// A null pointer for any of the three times leaves that time unchanged.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true)]
		internal static extern Int32 SetFileTime(void* hFile, FILETIME* lpCreationTime, FILETIME* lpLastAccessTime, FILETIME* lpLastWriteTime);

		[DllImport("kernel32.dll", SetLastError = true)]
		internal static extern Int32 DeleteFileW(Char* lpFileName);

		[DllImport("kernel32.dll", SetLastError = true)]
		internal static extern Int32 MoveFileExW(Char* lpExistingFileName, Char* lpNewFileName, UInt32 dwFlags);

		[DllImport("kernel32.dll", SetLastError = true)]
		internal static extern Int32 CreateDirectoryW(Char* lpPathName, void* lpSecurityAttributes);

		/// <summary>
		/// A search handle from this call is closed with FindClose, not CloseHandle.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true)]
		internal static extern void* FindFirstFileW(Char* lpFileName, WIN32_FIND_DATAW* lpFindFileData);

		[DllImport("kernel32.dll", SetLastError = true)]
		internal static extern Int32 FindNextFileW(void* hFindFile, WIN32_FIND_DATAW* lpFindFileData);

		[DllImport("kernel32.dll", SetLastError = true)]
		internal static extern Int32 FindClose(void* hFindFile);

		/// <summary>
		/// cchBufferLength counts characters, not bytes.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true)]
		internal static extern Int32 GetVolumePathNameW(Char* lpszFileName, Char* lpszVolumePathName, UInt32 cchBufferLength);

		[DllImport("kernel32.dll", SetLastError = true)]
		internal static extern Int32 DeviceIoControl(void* hDevice, UInt32 dwIoControlCode, void* lpInBuffer, UInt32 nInBufferSize, void* lpOutBuffer, UInt32 nOutBufferSize, UInt32* lpBytesReturned, void* lpOverlapped);

		/// <summary>
		/// malloc and free come from the same C runtime and must be paired. Cdecl matches the C
		/// runtime's calling convention, and memory from malloc must not go to Marshal.FreeHGlobal.
		/// </summary>
		[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern void* malloc(Int32 size);

		[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern void free(void* memblock);
	}
}
