using System;

namespace Welmelio.Native.Security {
	/// <summary>
	/// The token privileges NtPrivileges can enable. Callers spell each one three ways, so the
	/// names of one privilege share its value.
	/// </summary>
	[Flags]
	public enum NtPrivilege {
		SeBackupPrivilege = 1,
		SeRestorePrivilege = 2,
		SE_BACKUP_NAME = SeBackupPrivilege,
		SE_RESTORE_NAME = SeRestorePrivilege,
		Backup = SeBackupPrivilege
	}
}
