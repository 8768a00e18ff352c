using System;
using System.Runtime.InteropServices;

namespace Welmelio.Native.Security {
	// The Win32 calls NtImpersonator makes (Windows only; stubs/win32 stands in elsewhere).
	public partial class NtImpersonator {
		[DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern unsafe Int32 LogonUserW(String lpszUsername, String lpszDomain, String lpszPassword, Int32 dwLogonType, Int32 dwLogonProvider, void** phToken);

		[DllImport("advapi32.dll", SetLastError = true)]
		private static extern unsafe Int32 DuplicateToken(void* ExistingTokenHandle, Int32 ImpersonationLevel, void** DuplicateTokenHandle);

		/// <summary>
		/// The error the last import above set (they are declared with SetLastError).
		/// </summary>
		private static UInt32 GetLastError() {
			return (UInt32)Marshal.GetLastWin32Error();
		}

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern unsafe Int32 CloseHandle(void* hObject);
	}
}
