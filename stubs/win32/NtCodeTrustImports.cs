// Stand-in for the Win32 call NtCodeTrust imports (wintrust WinVerifyTrust), compiled in place of
// Welmelio.Native's NtCodeTrustImports.Windows.cs when not building on Windows. Mono.Security's Authenticode
// reader verifies the file: the signature must match the file's content and the signing certificate
// chain to a root in Mono's trusted store (~/.config/.mono/certs/Trust for the user); else it fails
// with TRUST_E_SUBJECT_NOT_TRUSTED. The close call has nothing to release.
using System;
using Mono.Security.Authenticode;

namespace Welmelio.Native.Security {
	public static partial class NtCodeTrust {
		private static unsafe Int32 WinVerifyTrust(void* hwnd, Guid* pgActionID, WINTRUST_DATA* pWVTData) {
			if(pWVTData->dwStateAction != WTD_STATEACTION_VERIFY) {
				return 0;
			}
			AuthenticodeDeformatter deformatter = new AuthenticodeDeformatter(new String(pWVTData->pFile->pcwszFilePath));
			// IsTrusted checks only the chain; Reason is non-zero also when the content does not match.
			return deformatter.IsTrusted() && deformatter.Reason == 0 ? 0 : unchecked((Int32)0x800B0004);
		}
	}
}
