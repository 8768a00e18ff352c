/*
 * Adjusts the privileges of a token. On dispose or finalization it restores the earlier privilege
 * set saved in pOldPrivs, frees that buffer and closes the token handle. Both paths clear the
 * privilege name dictionary first.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;

namespace Welmelio.Native.Security {
	public partial class NtPrivileges : IDisposable {
		private Dictionary<NtPrivilege, String> privilegeDictionary;
		private unsafe void* tokenHandle;
		private unsafe TOKEN_PRIVILEGES* pOldPrivs;
		private Boolean privilegesAdjusted;

		~NtPrivileges() {
			Dispose(false);
		}

		[HandleProcessCorruptedStateExceptions]
		protected virtual unsafe void Dispose(Boolean disposing) {
			if(disposing) {
				privilegeDictionary.Clear();
				privilegeDictionary = null;
				// The restore, free and close steps run only when privilegesAdjusted is set, and
				// the finalizer path repeats the same steps.
				if(privilegesAdjusted) {
					AdjustTokenPrivileges(tokenHandle, 0, pOldPrivs, 0, null, null);
					free(pOldPrivs);
					CloseHandle(tokenHandle);
				}
			} else {
				privilegeDictionary.Clear();
				privilegeDictionary = null;
				if(privilegesAdjusted) {
					AdjustTokenPrivileges(tokenHandle, 0, pOldPrivs, 0, null, null);
					free(pOldPrivs);
					CloseHandle(tokenHandle);
				}
			}
		}

		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
