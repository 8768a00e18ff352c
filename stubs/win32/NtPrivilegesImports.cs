// Stand-in for the Win32 calls NtPrivileges imports (kernel32 GetCurrentProcess, CloseHandle;
// advapi32 OpenProcessToken, LookupPrivilegeValueW, AdjustTokenPrivileges; msvcrt malloc/free),
// compiled in place of Welmelio.Native's NtPrivilegesImports.Windows.cs when not building on Windows. Linux has
// no token privileges: the process token is a table of the two privileges' states, which the calls
// read and change, and they succeed.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Welmelio.Native.Security {
	public partial class NtPrivileges {
		/// <summary>
		/// The attributes of each privilege on the process token, by LUID (Windows' own numbers).
		/// </summary>
		private static readonly Dictionary<UInt32, UInt32> processToken = new Dictionary<UInt32, UInt32> { { 17, 0 }, { 18, 0 } };

		private static unsafe void* GetCurrentProcess() {
			return (void*)-1;
		}

		private static unsafe Int32 OpenProcessToken(void* ProcessHandle, UInt32 DesiredAccess, void** TokenHandle) {
			*TokenHandle = Marshal.AllocHGlobal(1).ToPointer();
			return 1;
		}

		private static unsafe Int32 LookupPrivilegeValueW(String lpSystemName, String lpName, LUID* lpLuid) {
			if(lpName != "SeBackupPrivilege" && lpName != "SeRestorePrivilege") {
				return 0;
			}
			lpLuid->LowPart = lpName == "SeBackupPrivilege" ? 17u : 18u;
			lpLuid->HighPart = 0;
			return 1;
		}

		private static unsafe Int32 AdjustTokenPrivileges(void* TokenHandle, Int32 DisableAllPrivileges, TOKEN_PRIVILEGES* NewState, Int32 BufferLength, TOKEN_PRIVILEGES* PreviousState, UInt32* ReturnLength) {
			LUID_AND_ATTRIBUTES* changes = &NewState->Privileges;
			LUID_AND_ATTRIBUTES* previous = PreviousState != null ? &PreviousState->Privileges : null;
			lock(processToken) {
				if(PreviousState != null) {
					PreviousState->PrivilegeCount = NewState->PrivilegeCount;
				}
				for(Int32 i = 0; i < NewState->PrivilegeCount; i++) {
					if(previous != null) {
						previous[i].Luid = changes[i].Luid;
						previous[i].Attributes = processToken[changes[i].Luid.LowPart];
					}
					processToken[changes[i].Luid.LowPart] = changes[i].Attributes;
				}
			}
			if(ReturnLength != null) {
				*ReturnLength = (UInt32)(sizeof(TOKEN_PRIVILEGES) + (NewState->PrivilegeCount - 1) * sizeof(LUID_AND_ATTRIBUTES));
			}
			return 1;
		}

		private static unsafe Int32 CloseHandle(void* hObject) {
			Marshal.FreeHGlobal((IntPtr)hObject);
			return 1;
		}

		private static unsafe void* malloc(Int32 size) {
			return Marshal.AllocHGlobal(size).ToPointer();
		}

		private static unsafe void free(void* memblock) {
			Marshal.FreeHGlobal((IntPtr)memblock);
		}
	}
}
