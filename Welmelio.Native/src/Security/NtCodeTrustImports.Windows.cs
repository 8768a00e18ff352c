using System;
using System.Runtime.InteropServices;

namespace Welmelio.Native.Security {
	// The Win32 call NtCodeTrust makes (Windows only; stubs/win32 stands in elsewhere).
	public static partial class NtCodeTrust {
		[DllImport("wintrust.dll")]
		private static extern unsafe Int32 WinVerifyTrust(void* hwnd, Guid* pgActionID, WINTRUST_DATA* pWVTData);
	}
}
