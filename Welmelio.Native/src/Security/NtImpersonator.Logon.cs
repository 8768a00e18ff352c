using System;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Welmelio.Native.Security {
	public partial class NtImpersonator {
		/// <summary>
		/// The credentials are used for outbound (network) access only, so the domain may be the
		/// server of a UNC path.
		/// </summary>
		private const Int32 LOGON32_LOGON_NEW_CREDENTIALS = 9;
		private const Int32 LOGON32_PROVIDER_WINNT50 = 3;
		private const Int32 SecurityImpersonation = 2;

		/// <summary>
		/// Logs the user on and impersonates a duplicate of the logon token. A failed logon throws
		/// the Win32 error as an exception.
		/// </summary>
		private unsafe void ImpersonateValidUser(String userName, String domainName, String password) {
			void* token = null;
			void* tokenDuplicate = null;
			UInt32 err = 0;
			if(LogonUserW(userName, domainName, password, LOGON32_LOGON_NEW_CREDENTIALS, LOGON32_PROVIDER_WINNT50, &token) != 0 && DuplicateToken(token, SecurityImpersonation, &tokenDuplicate) != 0) {
				using(WindowsIdentity identity = new WindowsIdentity((IntPtr)tokenDuplicate)) {
					impersonationContext = identity.Impersonate();
				}
			} else {
				err = GetLastError();
			}
			if(tokenDuplicate != null) {
				CloseHandle(tokenDuplicate);
			}
			if(token != null) {
				CloseHandle(token);
			}
			if(impersonationContext == null) {
				Marshal.ThrowExceptionForHR((Int32)err <= 0 ? (Int32)err : (Int32)((err & 0xFFFF) | 0x80070000));
			}
		}

		private void RevertToSelf() {
			if(impersonationContext != null) {
				impersonationContext.Undo();
				impersonationContext = null;
			}
		}
	}
}
