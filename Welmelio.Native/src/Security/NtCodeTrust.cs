/*
 * Checks a file's Authenticode signature by calling WinVerifyTrust with the generic verify policy,
 * with no user interface and no revocation checking. The two structs copy the Win32 layouts field
 * for field, so their field order and types must not change. IsFileTrusted fills them, runs a
 * verify call, then runs a close call on the same data.
 */
using System;
using System.Runtime.InteropServices;

namespace Welmelio.Native.Security {
	[StructLayout(LayoutKind.Sequential)]
	internal unsafe struct WINTRUST_FILE_INFO {
		public UInt32 cbStruct;
		public Char* pcwszFilePath;
		public void* hFile;
		public Guid* pgKnownSubject;
	}

	[StructLayout(LayoutKind.Sequential)]
	internal unsafe struct WINTRUST_DATA {
		public UInt32 cbStruct;
		public void* pPolicyCallbackData;
		public void* pSIPClientData;
		public UInt32 dwUIChoice;
		public UInt32 fdwRevocationChecks;
		public UInt32 dwUnionChoice;
		public WINTRUST_FILE_INFO* pFile;
		public UInt32 dwStateAction;
		public void* hWVTStateData;
		public Char* pwszURLReference;
		public UInt32 dwProvFlags;
		public UInt32 dwUIContext;
		public void* pSignatureSettings;
	}

	public static partial class NtCodeTrust {
		private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
		private const UInt32 WTD_UI_NONE = 2;
		private const UInt32 WTD_REVOKE_NONE = 0;
		private const UInt32 WTD_CHOICE_FILE = 1;
		private const UInt32 WTD_STATEACTION_VERIFY = 1;
		private const UInt32 WTD_STATEACTION_CLOSE = 2;

		/// <summary>
		/// Verifies the file's Authenticode signature: true when it matches the file's content and
		/// the signing certificate chains to a trusted root.
		/// </summary>
		public static unsafe Boolean IsFileTrusted(String path) {
			// WinVerifyTrust takes the policy GUID by address, so the static field is copied to a
			// stack local first.
			Guid action = WINTRUST_ACTION_GENERIC_VERIFY_V2;
			WINTRUST_FILE_INFO file = new WINTRUST_FILE_INFO();
			WINTRUST_DATA data = new WINTRUST_DATA();
			Int32 result;
			// Pinning keeps the string's characters at a fixed address across both calls, because
			// pcwszFilePath points into it.
			fixed(Char* p = path) {
				file.cbStruct = (UInt32)sizeof(WINTRUST_FILE_INFO);
				file.pcwszFilePath = p;
				data.cbStruct = (UInt32)sizeof(WINTRUST_DATA);
				data.dwUIChoice = WTD_UI_NONE;
				data.fdwRevocationChecks = WTD_REVOKE_NONE;
				data.dwUnionChoice = WTD_CHOICE_FILE;
				data.pFile = &file;
				data.dwStateAction = WTD_STATEACTION_VERIFY;
				// Zero means the signature verified. Any other result, such as an unsigned file or
				// an untrusted root, makes the method return false.
				result = WinVerifyTrust(null, &action, &data);
				// The close call frees the state that the verify call stored in hWVTStateData. It
				// reuses the same data so that handle is passed back.
				data.dwStateAction = WTD_STATEACTION_CLOSE;
				WinVerifyTrust(null, &action, &data);
			}
			return result == 0;
		}
	}
}
