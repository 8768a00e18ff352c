/*
 * Holds one file system entry's name, size, attributes and UTC times as public fields, filled by
 * either of two internal constructors. For entries marked as reparse points, Target enables the
 * backup privilege while ResolveReparsePoint runs. It then returns reparseTarget, or FullName when
 * that is null or empty.
 */
using System;
using System.IO;

namespace Welmelio.Native.IO {
	public partial class NtFileSystemEntry : IDisposable {
		/// <summary>
		/// Both constructors set this to null, and Target reads it only after calling
		/// ResolveReparsePoint.
		/// </summary>
		private String reparseTarget;
		public String FullName;
		public Int64 Size;
		public FileAttributes Attributes;
		public DateTime CreationTimeUtc;
		public DateTime LastAccessTimeUtc;
		public DateTime LastWriteTimeUtc;

		public String Target {
			get {
				if((Attributes & FileAttributes.ReparsePoint) != 0) {
					Welmelio.Native.Security.NtPrivileges p = null;
					try {
						// The privilege object is disposed in finally, so it is released even when
						// resolution throws.
						p = new Welmelio.Native.Security.NtPrivileges(Welmelio.Native.Security.NtPrivilege.Backup);
						this.ResolveReparsePoint();
					} finally {
						if(p != null) {
							p.Dispose();
						}
					}
					if(String.IsNullOrEmpty(reparseTarget)) {
						return FullName;
					} else {
						return reparseTarget;
					}
				} else {
					return FullName;
				}
			}
		}
		
		// ---------------------- constructors ---------------------

		internal NtFileSystemEntry(String fullName, Int64 size, FileAttributes attributes, Int64 creationTimeUtc, Int64 lastAccessTimeUtc, Int64 lastWriteTimeUtc) {
			FullName = fullName;
			reparseTarget = null;
			Size = size;
			Attributes = attributes;
			// Raw file times out of range fall back in a chain: creation to the current UTC time,
			// access to creation, and write to access. Example: a write time of -1 makes
			// LastWriteTimeUtc equal LastAccessTimeUtc.
			try {
				CreationTimeUtc = DateTime.FromFileTimeUtc(creationTimeUtc);
			} catch(ArgumentOutOfRangeException) {
				CreationTimeUtc = DateTime.UtcNow;
			}
			try {
				LastAccessTimeUtc = DateTime.FromFileTimeUtc(lastAccessTimeUtc);
			} catch(ArgumentOutOfRangeException) {
				LastAccessTimeUtc = CreationTimeUtc;
			}
			try {
				LastWriteTimeUtc = DateTime.FromFileTimeUtc(lastWriteTimeUtc);
			} catch(ArgumentOutOfRangeException) {
				LastWriteTimeUtc = LastAccessTimeUtc;
			}
		}

		internal NtFileSystemEntry(String fullName, Int64 size, FileAttributes attributes, DateTime creationTimeUtc, DateTime lastAccessTimeUtc, DateTime lastWriteTimeUtc) {
			FullName = fullName;
			reparseTarget = null;
			Size = size;
			Attributes = attributes;
			CreationTimeUtc = creationTimeUtc;
			LastAccessTimeUtc = lastAccessTimeUtc;
			LastWriteTimeUtc = lastWriteTimeUtc;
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
