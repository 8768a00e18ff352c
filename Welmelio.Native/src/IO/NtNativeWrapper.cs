/*
 * Maps between System.IO enums and the numeric Win32 values that CreateFileW and related calls
 * expect. It also holds the constants NtFileSystem uses for access, sharing, dispositions, flags
 * and error checks. Every mapping is a static function of its argument alone, and instances hold
 * no state.
 */
using System;
using System.IO;

namespace Welmelio.Native.IO {
	internal class NtNativeWrapper : IDisposable {
		// ------------- Win32 constants --------------

		internal const UInt32 NOERROR = 0;
		internal const Int32 FALSE = 0;
		/// <summary>
		/// Compared after a cast to a pointer, so -1 becomes the all-ones invalid handle value.
		/// </summary>
		internal const Int32 FILE_HANDLE_INVALID = -1;
		internal const UInt32 INVALID_FILE_ATTRIBUTES = 0xFFFFFFFF;

		internal const UInt32 GENERIC_READ = 0x80000000;
		internal const UInt32 GENERIC_WRITE = 0x40000000;
		internal const UInt32 GENERIC_EXECUTE = 0x20000000;
		internal const UInt32 GENERIC_ALL = 0x10000000;
		/// <summary>
		/// Aliases that let callers name access rights by purpose rather than by the generic
		/// rights.
		/// </summary>
		internal const UInt32 FILE_ACCESS_READ = GENERIC_READ;
		internal const UInt32 FILE_ACCESS_WRITE = GENERIC_WRITE;
		internal const UInt32 FILE_ACCESS_ALL = GENERIC_ALL;

		/// <summary>
		/// Same values as FileShare.Read and FileShare.Write, which is why GetFileShare can cast
		/// directly.
		/// </summary>
		internal const UInt32 FILE_SHARE_READ = 0x00000001;
		internal const UInt32 FILE_SHARE_WRITE = 0x00000002;

		/// <summary>
		/// CreateFileW dispositions; these differ from the FileMode values, so
		/// GetFileMode(FileMode) maps them with a switch.
		/// </summary>
		internal const UInt32 FILE_MODE_CREATE_NEW = 1;
		internal const UInt32 FILE_MODE_CREATE_ALWAYS = 2;
		internal const UInt32 FILE_MODE_OPEN_EXISTING = 3;
		internal const UInt32 FILE_MODE_OPEN_ALWAYS = 4;
		internal const UInt32 FILE_MODE_TRUNCATE_EXISTING = 5;

		/// <summary>
		/// Each value equals the matching FileAttributes member, so GetFileAttributesW only masks
		/// and casts.
		/// </summary>
		internal const UInt32 FILE_ATTRIBUTE_READONLY = 0x00000001;
		internal const UInt32 FILE_ATTRIBUTE_HIDDEN = 0x00000002;
		internal const UInt32 FILE_ATTRIBUTE_SYSTEM = 0x00000004;
		internal const UInt32 FILE_ATTRIBUTE_DIRECTORY = 0x00000010;
		internal const UInt32 FILE_ATTRIBUTE_ARCHIVE = 0x00000020;
		internal const UInt32 FILE_ATTRIBUTE_DEVICE = 0x00000040;
		internal const UInt32 FILE_ATTRIBUTE_NORMAL = 0x00000080;
		internal const UInt32 FILE_ATTRIBUTE_TEMPORARY = 0x00000100;
		internal const UInt32 FILE_ATTRIBUTE_SPARSE_FILE = 0x00000200;
		internal const UInt32 FILE_ATTRIBUTE_REPARSE_POINT = 0x00000400;
		internal const UInt32 FILE_ATTRIBUTE_COMPRESSED = 0x00000800;
		internal const UInt32 FILE_ATTRIBUTE_OFFLINE = 0x00001000;
		internal const UInt32 FILE_ATTRIBUTE_NOT_CONTENT_INDEXED = 0x00002000;
		internal const UInt32 FILE_ATTRIBUTE_ENCRYPTED = 0x00004000;

		/// <summary>
		/// These high bits equal FileOptions.WriteThrough, Asynchronous, RandomAccess,
		/// SequentialScan and DeleteOnClose, which lets GetFileOptions mask and cast.
		/// </summary>
		internal const UInt32 FILE_FLAG_WRITE_THROUGH = 0x80000000;
		internal const UInt32 FILE_FLAG_OVERLAPPED = 0x40000000;
		internal const UInt32 FILE_FLAG_RANDOM_ACCESS = 0x10000000;
		internal const UInt32 FILE_FLAG_SEQUENTIAL_SCAN = 0x08000000;
		internal const UInt32 FILE_FLAG_DELETE_ON_CLOSE = 0x04000000;
		internal const UInt32 FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;

		internal const UInt32 MOVEFILE_COPY_ALLOWED = 0x00000002;
		internal const UInt32 MOVEFILE_WRITE_THROUGH = 0x00000008;

		private NtNativeWrapper() {}
		
		// ------ CreateFile + CreateDirectory Attributes -------
		
		static public FileAttributes GetFileAttributesW(UInt32 ntFlagsAndAttributes) {
			// Bits outside the listed attributes are dropped. Example: 0x02000010, backup
			// semantics plus directory, yields FileAttributes.Directory.
			return (FileAttributes)(ntFlagsAndAttributes & (FILE_ATTRIBUTE_READONLY | FILE_ATTRIBUTE_HIDDEN | FILE_ATTRIBUTE_SYSTEM | FILE_ATTRIBUTE_DIRECTORY | FILE_ATTRIBUTE_ARCHIVE | FILE_ATTRIBUTE_DEVICE | FILE_ATTRIBUTE_NORMAL | FILE_ATTRIBUTE_TEMPORARY | FILE_ATTRIBUTE_SPARSE_FILE | FILE_ATTRIBUTE_REPARSE_POINT | FILE_ATTRIBUTE_COMPRESSED | FILE_ATTRIBUTE_OFFLINE | FILE_ATTRIBUTE_NOT_CONTENT_INDEXED | FILE_ATTRIBUTE_ENCRYPTED));
		}

		static public FileOptions GetFileOptions(UInt32 ntFlagsAndAttributes) {
			// Keeps the listed flag bits and the 0x4000 bit, which FileOptions.Encrypted also
			// uses; attribute bits such as 0x10 are dropped.
			return (FileOptions)(ntFlagsAndAttributes & (FILE_FLAG_WRITE_THROUGH | FILE_FLAG_OVERLAPPED | FILE_FLAG_RANDOM_ACCESS | FILE_FLAG_SEQUENTIAL_SCAN | FILE_FLAG_DELETE_ON_CLOSE | FILE_ATTRIBUTE_ENCRYPTED));
		}

		static public UInt32 GetFileFlagsAndAttributes(FileAttributes attributes, FileOptions options) {
			// A plain OR, because attributes and options occupy separate bits, so neither
			// overwrites the other.
			return (UInt32)attributes | (UInt32)options;
		}
		
		// ------------- CreateFile Access --------------

		static public UInt32 GetFileAccess(FileAccess fileAccess) {
			// ReadWrite combines both generic rights, and any value outside the three known
			// members maps to GENERIC_ALL.
			switch(fileAccess) {
				case FileAccess.Read:
					return FILE_ACCESS_READ;
				case FileAccess.Write:
					return FILE_ACCESS_WRITE;
				case FileAccess.ReadWrite:
					return FILE_ACCESS_READ | FILE_ACCESS_WRITE;
				default:
					return FILE_ACCESS_ALL;
			}
		}
		
		static public FileAccess GetFileAccess(UInt32 ntFileAccess) {
			// Execute is cleared first, so read plus execute still maps to Read. Every other
			// combination, GENERIC_ALL included, returns the zero value.
			ntFileAccess &= ~GENERIC_EXECUTE;
			switch(ntFileAccess) {
				case GENERIC_READ:
					return FileAccess.Read;
				case GENERIC_WRITE:
					return FileAccess.Write;
				case (GENERIC_READ | GENERIC_WRITE):
					return FileAccess.ReadWrite;
				default:
					return 0;
			}
		}
		
		// -------------- CreateFile Share Mode ---------------
		
		static public UInt32 GetFileShare(FileShare fileShare) {
			// A direct cast, since the FileShare read and write bits match the Win32 share bits;
			// any other bits pass along unchanged.
			return (UInt32)fileShare;
		}

		static public FileShare GetFileShare(UInt32 ntFileShare) {
			return (FileShare)ntFileShare;
		}
		
		// -------------- CreateFile Disposition ----------------

		static public UInt32 GetFileMode(FileMode fileMode) {
			// Append has no Win32 disposition of its own and becomes open-always, so
			// NtFileSystem.Open seeks to the end afterwards. Unknown modes open an existing file.
			switch(fileMode) {
				case FileMode.CreateNew:
					return FILE_MODE_CREATE_NEW;
				case FileMode.Create:
					return FILE_MODE_CREATE_ALWAYS;
				case FileMode.Open:
					return FILE_MODE_OPEN_EXISTING;
				case FileMode.OpenOrCreate:
					return FILE_MODE_OPEN_ALWAYS;
				case FileMode.Truncate:
					return FILE_MODE_TRUNCATE_EXISTING;
				case FileMode.Append:
					return FILE_MODE_OPEN_ALWAYS;
				default:
					return FILE_MODE_OPEN_EXISTING;
			}
		}

		static public FileMode GetFileMode(UInt32 ntCreateDisposition) {
			return 0;
		}

		// ---------- IDisposable implementation -----------					
		
		protected virtual void Dispose(Boolean disposing) {
		}

		public void Dispose() {
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
