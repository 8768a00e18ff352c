using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Welmelio.Native.Security {
	[StructLayout(LayoutKind.Sequential)]
	internal struct LUID {
		public UInt32 LowPart;
		public Int32 HighPart;
	}

	[StructLayout(LayoutKind.Sequential)]
	internal struct LUID_AND_ATTRIBUTES {
		public LUID Luid;
		public UInt32 Attributes;
	}

	/// <summary>
	/// Holds one LUID_AND_ATTRIBUTES inline; a larger count is allocated with room for the rest
	/// after it (ANYSIZE_ARRAY).
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct TOKEN_PRIVILEGES {
		public UInt32 PrivilegeCount;
		public LUID_AND_ATTRIBUTES Privileges;
	}

	public partial class NtPrivileges {
		private const UInt32 TOKEN_ADJUST_PRIVILEGES = 0x0020;
		private const UInt32 TOKEN_QUERY = 0x0008;
		private const UInt32 SE_PRIVILEGE_ENABLED = 0x00000002;

		/// <summary>
		/// Enables the requested privileges on the process token. The previous state is kept in
		/// pOldPrivs, and Dispose puts it back. Privileges the account does not hold stay off.
		/// </summary>
		public unsafe NtPrivileges(NtPrivilege privileges) {
			void* token;
			TOKEN_PRIVILEGES* pNewPrivs;
			LUID_AND_ATTRIBUTES* la;
			UInt32 count, size, returnLength;
			privilegeDictionary = new Dictionary<NtPrivilege, String>();
			privilegesAdjusted = false;
			tokenHandle = null;
			pOldPrivs = null;
			// The names are spelled out: the enum's names share values, so ToString may give any.
			if((privileges & NtPrivilege.SeBackupPrivilege) != 0) {
				privilegeDictionary.Add(NtPrivilege.SeBackupPrivilege, "SeBackupPrivilege");
			}
			if((privileges & NtPrivilege.SeRestorePrivilege) != 0) {
				privilegeDictionary.Add(NtPrivilege.SeRestorePrivilege, "SeRestorePrivilege");
			}
			count = (UInt32)privilegeDictionary.Count;
			if(count == 0 || OpenProcessToken(GetCurrentProcess(), TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, &token) == 0) {
				return;
			}
			size = (UInt32)(sizeof(TOKEN_PRIVILEGES) + (count - 1) * sizeof(LUID_AND_ATTRIBUTES));
			pNewPrivs = (TOKEN_PRIVILEGES*)malloc((Int32)size);
			pNewPrivs->PrivilegeCount = 0;
			la = &pNewPrivs->Privileges;
			foreach(String name in privilegeDictionary.Values) {
				if(LookupPrivilegeValueW(null, name, &la[pNewPrivs->PrivilegeCount].Luid) != 0) {
					la[pNewPrivs->PrivilegeCount].Attributes = SE_PRIVILEGE_ENABLED;
					pNewPrivs->PrivilegeCount++;
				}
			}
			pOldPrivs = (TOKEN_PRIVILEGES*)malloc((Int32)size);
			returnLength = 0;
			if(pNewPrivs->PrivilegeCount > 0 && AdjustTokenPrivileges(token, 0, pNewPrivs, (Int32)size, pOldPrivs, &returnLength) != 0) {
				tokenHandle = token;
				privilegesAdjusted = true;
			} else {
				free(pOldPrivs);
				pOldPrivs = null;
				CloseHandle(token);
			}
			free(pNewPrivs);
		}
	}
}
