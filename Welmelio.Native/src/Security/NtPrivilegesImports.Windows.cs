/*
 * Native entry points for enabling a privilege on the current process: get the process
 * pseudo-handle, open its token, look up the privilege's LUID, adjust the token, then close the
 * token handle.
 */
using System;
using System.Runtime.InteropServices;

namespace Welmelio.Native.Security {
	// The Win32 calls NtPrivileges makes (Windows only; stubs/win32 stands in elsewhere).
	public partial class NtPrivileges {
		[DllImport("kernel32.dll")]
		private static extern unsafe void* GetCurrentProcess();

		[DllImport("advapi32.dll", SetLastError = true)]
		private static extern unsafe Int32 OpenProcessToken(void* ProcessHandle, UInt32 DesiredAccess, void** TokenHandle);

		[DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern unsafe Int32 LookupPrivilegeValueW(String lpSystemName, String lpName, LUID* lpLuid);

		/// <summary>
		/// Returns nonzero on success, yet the last error can still report that not all privileges
		/// were assigned. SetLastError keeps that value readable.
		/// </summary>
		[DllImport("advapi32.dll", SetLastError = true)]
		private static extern unsafe Int32 AdjustTokenPrivileges(void* TokenHandle, Int32 DisableAllPrivileges, TOKEN_PRIVILEGES* NewState, Int32 BufferLength, TOKEN_PRIVILEGES* PreviousState, UInt32* ReturnLength);

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern unsafe Int32 CloseHandle(void* hObject);

		/// <summary>
		/// Memory from this malloc must be released with the free below, from the same C runtime,
		/// and not with another allocator.
		/// </summary>
		[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern unsafe void* malloc(Int32 size);

		[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern unsafe void free(void* memblock);
	}
}
