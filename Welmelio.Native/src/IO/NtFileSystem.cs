/*
 * Wraps Win32 file calls in static methods that take ordinary or UNC paths and convert them to the
 * extended \\?\ form with NormalizePath. Each method copies that path into unmanaged UTF-16 memory
 * for the native call, frees the memory, and only then turns a recorded Win32 error into an
 * exception. The shared error step keeps the low 16 bits of the last-error code and ORs in
 * 0x80070000, so Marshal.ThrowExceptionForHR can map it to a managed exception. Codes that are
 * zero or negative as Int32 pass through unchanged. Copy opens its destination through Open, and
 * the only shared state is the separator table built once in the static constructor.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Welmelio.Native.IO {
	public partial class NtFileSystem : IDisposable {
		/// <summary>
		/// Directory, alternate-directory and volume separators; GetExtension uses them to find
		/// where the last path segment begins.
		/// </summary>
		static private Char[] PathSeparatorChars;
		private NtFileSystem() {}
		static NtFileSystem() {
			PathSeparatorChars = new Char[3];
			PathSeparatorChars[0] = Path.DirectorySeparatorChar;
			PathSeparatorChars[1] = Path.AltDirectorySeparatorChar;
			PathSeparatorChars[2] = Path.VolumeSeparatorChar;
		}

		// ------ internal methods --------

		static internal String NormalizePath(String path) {
			if(!path.StartsWith(@"\\?\")) {
				if(path.StartsWith(@"\\")) {
					path = @"\\?\UNC\" + path.Substring(2, path.Length -2);
				} else {
					path = @"\\?\" + path;
				}
			}
			return path;
		}
		
		/// <summary>
		/// Reverses NormalizePath. \\?\UNC\server\share loses four characters, then "UNC" but not
		/// its backslash, and one backslash is prepended, giving \\server\share. \\?\C:\a becomes
		/// C:\a, and other paths are returned as given.
		/// </summary>
		static internal String DeNormalizePath(String path) {
			if(path.StartsWith(@"\\?\")) {
				path = path.Substring(4, path.Length - 4);
				if(path.StartsWith("UNC\\")) {
					path = @"\" + path.Substring(3, path.Length - 3);
				}
			}
			return path;
		}

		// ------ file system specific methods ---------

		static public unsafe String GetExtension(String path) {
			Int32 dotIndex, separatorIndex;
			String r;
			// An extension exists only when the last dot comes after the last separator and is not
			// the final character. Example: C:\dir.d\file.txt gives ".txt" with the dot included.
			// C:\dir.d\file gives empty because its last dot comes before the last backslash, and
			// "name." gives empty because the dot is last.
			if((dotIndex = path.LastIndexOf('.')) > (separatorIndex = path.LastIndexOfAny(PathSeparatorChars)) && dotIndex < path.Length - 1) {
				r = path.Substring(dotIndex);
			} else {
				r = String.Empty;
			}
			return r;
		}

		/// <summary>
		/// Takes off a prefix as long as the string GetVolume returns, so the result starts right
		/// after the volume part.
		/// </summary>
		static public unsafe String GetFilePath(String path) {
			String volume = GetVolume(path);
			return path.Substring(volume.Length, path.Length - volume.Length);
		}

		static public unsafe FileStream Open(String path, FileMode mode, FileAccess access, FileShare share) {
			void* fh;
			UInt32 err, _access, _mode, _shareMode, _flAtts;
			FileStream fs = null;
			Char* p;
			// The native copy of the path is freed right after CreateFileW, before the result is
			// checked, so no error path leaves it allocated.
			IntPtr h = Marshal.StringToHGlobalUni(NormalizePath(path));
			p = (Char*)h.ToPointer();
			_access = NtNativeWrapper.GetFileAccess(access);
			_shareMode = NtNativeWrapper.GetFileShare(share);
			_mode = NtNativeWrapper.GetFileMode(mode);
			_flAtts = NtNativeWrapper.FILE_ATTRIBUTE_NORMAL;
			// Backup semantics is added only for read-only access; with it CreateFileW can open
			// directories too.
			if(_access == NtNativeWrapper.FILE_ACCESS_READ) {
				_flAtts |= NtNativeWrapper.FILE_FLAG_BACKUP_SEMANTICS;
			}
			fh = NtFileSystemImports.CreateFileW(p, _access, _shareMode, null, _mode, _flAtts, null);
			Marshal.FreeHGlobal((IntPtr)p);
			if(fh == (void*)NtNativeWrapper.FILE_HANDLE_INVALID) {
				err = NtFileSystemImports.GetLastError();
				NtFileSystemImports.CloseHandle((void*)NtNativeWrapper.FILE_HANDLE_INVALID);
				// Example: ERROR_FILE_NOT_FOUND (2) becomes 0x80070002, which ThrowExceptionForHR
				// raises as a FileNotFoundException.
				Marshal.ThrowExceptionForHR((Int32)err <= 0 ? (Int32)err : (Int32)((err & 0xFFFF) | 0x80070000));
			} else {
				// The stream owns the native handle, so closing the stream also closes the handle
				// (Mono's FileStream never closes a SafeFileHandle it is given).
				fs = new FileStream((IntPtr)fh, access, true);
				// The wrapper maps Append to open-always, which leaves the position at the start,
				// so the stream is moved to the end here when it can seek.
				if((mode & FileMode.Append) == FileMode.Append && fs.CanSeek) {
					fs.Seek(0, SeekOrigin.End);
				}
			}
			return fs;
		}
		
		static public unsafe FileAttributes GetAttributes(String path) {
			UInt32 err, flAttributes;
			Char* p;
			IntPtr h = Marshal.StringToHGlobalUni(NormalizePath(path));
			p = (Char*)h.ToPointer();
			err = NtNativeWrapper.NOERROR;
			// All bits set marks failure. The error is read before FreeHGlobal runs, so the
			// freeing call comes after the last-error value has been taken.
			flAttributes = NtFileSystemImports.GetFileAttributesW(p);
			if(flAttributes == NtNativeWrapper.INVALID_FILE_ATTRIBUTES) {
				err = NtFileSystemImports.GetLastError();
			}
			Marshal.FreeHGlobal((IntPtr)p);
			if(err != NtNativeWrapper.NOERROR) {
				Marshal.ThrowExceptionForHR((Int32)err <= 0 ? (Int32)err : (Int32)((err & 0xFFFF) | 0x80070000));
			}
			// Only the known attribute bits survive the conversion to FileAttributes.
			return NtNativeWrapper.GetFileAttributesW(flAttributes);
		}

		static public unsafe void SetAttributes(String path, FileAttributes attributes) {
			UInt32 err = NtNativeWrapper.NOERROR;
			Char* p;
			IntPtr h = Marshal.StringToHGlobalUni(NormalizePath(path));
			p = (Char*)h.ToPointer();
			// The FileAttributes value is passed bit for bit, because its flags use the Win32
			// attribute values.
			if(NtFileSystemImports.SetFileAttributesW(p, (UInt32)attributes) == NtNativeWrapper.FALSE) {
				err = NtFileSystemImports.GetLastError();
			}
			Marshal.FreeHGlobal((IntPtr)p);
			if(err != NtNativeWrapper.NOERROR) {
				Marshal.ThrowExceptionForHR((Int32)err <= 0 ? (Int32)err : (Int32)((err & 0xFFFF) | 0x80070000));
			}
		}

		static public unsafe void SetFileTimesUtc(String path, DateTime? createTime, DateTime? accessTime, DateTime? writeTime) {
			UInt32 err = NtNativeWrapper.NOERROR;
			void* fh;
			FILETIME* mCreateTime, mLastAccessTime, mLastWriteTime;
			Int64 fileTime;
			Char* p;
			IntPtr h = Marshal.StringToHGlobalUni(NormalizePath(path));
			p = (Char*)h.ToPointer();
			// The file is opened for write with read and write sharing. The handle is closed and
			// the path freed before any exception is thrown.
			fh = NtFileSystemImports.CreateFileW(p, NtNativeWrapper.FILE_ACCESS_WRITE, NtNativeWrapper.FILE_SHARE_READ | NtNativeWrapper.FILE_SHARE_WRITE, null, NtNativeWrapper.FILE_MODE_OPEN_EXISTING, NtNativeWrapper.FILE_ATTRIBUTE_NORMAL, null);
			if(fh != (void*)NtNativeWrapper.FILE_HANDLE_INVALID) {
				// A time left null stays a null pointer for SetFileTime, so that time is not given
				// to the call.
				mCreateTime = null;
				mLastAccessTime = null;
				mLastWriteTime = null;
				if(createTime != null) {
					// Each FILETIME is allocated with the native malloc and filled by writing the
					// 64-bit UTC file time, a count of 100-nanosecond intervals, straight into its
					// memory.
					mCreateTime = (FILETIME*)NtFileSystemImports.malloc(sizeof(FILETIME)) ;
					fileTime = ((DateTime)createTime).ToFileTimeUtc();
					*(Int64*)mCreateTime = fileTime;
				}
				if(accessTime != null) {
					mLastAccessTime = (FILETIME*)NtFileSystemImports.malloc(sizeof(FILETIME)) ;
					fileTime = ((DateTime)accessTime).ToFileTimeUtc();
					*(Int64*)mLastAccessTime = fileTime;
				}
				if(writeTime != null) {
					mLastWriteTime = (FILETIME*)NtFileSystemImports.malloc(sizeof(FILETIME)) ;
					fileTime = ((DateTime)writeTime).ToFileTimeUtc();
					*(Int64*)mLastWriteTime = fileTime;
				}
				if(NtFileSystemImports.SetFileTime(fh, mCreateTime, mLastAccessTime, mLastWriteTime) == NtNativeWrapper.FALSE) {
					err = NtFileSystemImports.GetLastError();
				}
				// Buffers are freed only for the times that were supplied, which matches the
				// allocations above.
				if(mCreateTime != null) {
					NtFileSystemImports.free(mCreateTime);
				}
				if(mLastAccessTime != null) {
					NtFileSystemImports.free(mLastAccessTime);
				}
				if(mLastWriteTime != null) {
					NtFileSystemImports.free(mLastWriteTime);
				}
				NtFileSystemImports.CloseHandle(fh);
			} else {
				err = NtFileSystemImports.GetLastError();
			}
			Marshal.FreeHGlobal((IntPtr)p);
			if(err != NtNativeWrapper.NOERROR) {
				Marshal.ThrowExceptionForHR((Int32)err <= 0 ? (Int32)err : (Int32)((err & 0xFFFF) | 0x80070000));
			}
		}

		static public unsafe void Delete(String path) {
			UInt32 err = NtNativeWrapper.NOERROR;
			Char* p;
			IntPtr h = Marshal.StringToHGlobalUni(NormalizePath(path));
			p = (Char*)h.ToPointer();
			if(NtFileSystemImports.DeleteFileW(p) == NtNativeWrapper.FALSE) {
				err = NtFileSystemImports.GetLastError();
			}
			Marshal.FreeHGlobal((IntPtr)p);
			if(err != NtNativeWrapper.NOERROR) {
				Marshal.ThrowExceptionForHR((Int32)err <= 0 ? (Int32)err : (Int32)((err & 0xFFFF) | 0x80070000));
			}
		}

		static public unsafe void Copy(String source, String destination, Boolean overwrite) {
			// Without overwrite, an existing destination is rejected before anything is opened.
			// With overwrite, Open uses FileMode.Create, which truncates the existing file.
			if(!overwrite && NtFileSystem.Exists(destination)) {
				throw new ArgumentException("Destination already exists", "destination");
			} else {
				FileStream src, dest;
				void* ps;
				UInt32 err;
				Char* s;
				IntPtr h;
				Byte[] buf;
				Int32 bytesRead;
				h = Marshal.StringToHGlobalUni(NormalizePath(source));
				s = (Char*)h.ToPointer();
				// The source is opened read-only and shares read and write, so other handles may
				// keep using it during the copy.
				ps = NtFileSystemImports.CreateFileW(s, NtNativeWrapper.FILE_ACCESS_READ, NtNativeWrapper.FILE_SHARE_READ | NtNativeWrapper.FILE_SHARE_WRITE, null, NtNativeWrapper.FILE_MODE_OPEN_EXISTING, NtNativeWrapper.FILE_FLAG_BACKUP_SEMANTICS, null);
				Marshal.FreeHGlobal((IntPtr)s);
				if(ps == (void *)NtNativeWrapper.FILE_HANDLE_INVALID) {
					err = NtFileSystemImports.GetLastError();
					Marshal.ThrowExceptionForHR((Int32)err <= 0 ? (Int32)err : (Int32)((err & 0xFFFF) | 0x80070000));
				} else {
					src = new FileStream((IntPtr)ps, FileAccess.Read, true);
					dest = NtFileSystem.Open(destination, FileMode.Create, FileAccess.Write, FileShare.Read);
					// Copies 32 KiB at a time until Read returns 0; an empty source yields an
					// empty destination.
					buf = new Byte[32768];
					bytesRead = src.Read(buf, 0, buf.Length);
					if(bytesRead > 0) {
						do {
							dest.Write(buf, 0, bytesRead);
							bytesRead = src.Read(buf, 0, buf.Length);
						} while (bytesRead > 0);
					}
					// The destination is flushed and closed before the source is closed.
					dest.Flush();
					dest.Close();
					src.Close();
				}
			}
		}
		
		static public unsafe void Move(String source, String destination, Boolean overwrite) {
			UInt32 err = NtNativeWrapper.NOERROR;
			Char* s, d;
			Int32 flags;
			IntPtr h;
			h = Marshal.StringToHGlobalUni(NormalizePath(source));
			s = (Char*)h.ToPointer();
			// h is reused for the destination, while s and d keep both pointers so that both can
			// be freed afterwards.
			h = Marshal.StringToHGlobalUni(NormalizePath(destination));
			d = (Char*)h.ToPointer();
			// 1 is MOVEFILE_REPLACE_EXISTING. Copy-allowed lets a move cross volumes as a copy
			// plus delete, and write-through makes the call return only after that has finished.
			flags = overwrite ? 1 : 0;
			if(NtFileSystemImports.MoveFileExW(s, d, (UInt32)flags | NtNativeWrapper.MOVEFILE_COPY_ALLOWED | NtNativeWrapper.MOVEFILE_WRITE_THROUGH) == 0) {
				err = NtFileSystemImports.GetLastError();
			}
			Marshal.FreeHGlobal((IntPtr)s);
			Marshal.FreeHGlobal((IntPtr)d);
			if(err != NtNativeWrapper.NOERROR) {
				Marshal.ThrowExceptionForHR((Int32)err <= 0 ? (Int32)err : (Int32)((err & 0xFFFF) | 0x80070000));
			}
		}

		static public unsafe Boolean CreateDirectory(String path) {
			var err = NtNativeWrapper.NOERROR;
			var ret = 0;
			Char* p;
			IntPtr h = Marshal.StringToHGlobalUni(NormalizePath(path));
			p = (Char*)h.ToPointer();
			// A zero result raises an exception, including when the directory already exists.
			// Otherwise the method returns whether ret equals 1.
			ret = NtFileSystemImports.CreateDirectoryW(p, null);
			if(ret == 0) {
				err = NtFileSystemImports.GetLastError();
			}
			Marshal.FreeHGlobal((IntPtr)p);
			if(err != NtNativeWrapper.NOERROR) {
				Marshal.ThrowExceptionForHR((Int32)err <= 0 ? (Int32)err : (Int32)((err & 0xFFFF) | 0x80070000));
			}
			return ret == 1;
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
