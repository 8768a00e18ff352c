/*
 * Starts impersonating a user when constructed and reverts in Dispose(true), so a using block
 * marks where the impersonation applies.
 */
using System;
using System.Security.Principal;

namespace Welmelio.Native.Security {
	public partial class NtImpersonator : IDisposable {
		private WindowsImpersonationContext impersonationContext;

		public NtImpersonator(String userName, String domainName, String password) {
			if(userName.Contains(@"\")) {
				domainName = userName.Substring(0, userName.IndexOf(@"\"));
				userName = userName.Substring(userName.IndexOf(@"\") + 1);
			} else if(userName.Contains(@"@")) {
				domainName = userName.Substring(userName.IndexOf(@"@") + 1);
				userName = userName.Substring(0, userName.IndexOf(@"@"));
			}
			ImpersonateValidUser(userName, domainName, password);
		}

		protected virtual void Dispose(Boolean disposing) {
			if(disposing) {
				RevertToSelf();
			}
		}

		public void Dispose() {
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

	}
}
