// Stand-in for the Win32 calls NtImpersonator imports (advapi32 LogonUserW, DuplicateToken; kernel32
// CloseHandle), compiled in place of Welmelio.Native's NtImpersonatorImports.Windows.cs when not building on
// Windows. There is no Windows logon here: every logon succeeds and gives the token of the account
// the process runs as, so impersonating it changes nothing.
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Welmelio.Native.Security {
	public partial class NtImpersonator {
		private static UInt32 GetLastError() {
			return 0;
		}

		private static unsafe Int32 LogonUserW(String lpszUsername, String lpszDomain, String lpszPassword, Int32 dwLogonType, Int32 dwLogonProvider, void** phToken) {
			*phToken = WindowsIdentity.GetCurrent().Token.ToPointer();
			return 1;
		}

		private static unsafe Int32 DuplicateToken(void* ExistingTokenHandle, Int32 ImpersonationLevel, void** DuplicateTokenHandle) {
			*DuplicateTokenHandle = ExistingTokenHandle;
			return 1;
		}

		/// <summary>
		/// The token is the process's own and is not owned by the caller.
		/// </summary>
		private static unsafe Int32 CloseHandle(void* hObject) {
			return 1;
		}
	}
}
