/*
 * Holds a snapshot of one file-system item: its path, its reparse target, size, attributes and UTC
 * timestamps, filled either from explicit values or from a native NtFileSystemEntry. Refresh
 * re-reads every field except FullName through NtFileSystem.GetFileSystemEntry, so FullName is the
 * key that ties the snapshot to the disk. Setting Attributes writes to disk first and then
 * refreshes, so the cached attributes show what the file system reports afterwards, not simply the
 * value assigned.
 */
using System;
using System.IO;
using Welmelio.Native.IO;

namespace Welmelio.Common.IO
{
    public class FileSystemEntry
    {
        private FileAttributes attributes;

        public string FullName;
        /// <summary>
        /// FileSystemHelper.GetTruePath follows this value when Attributes include ReparsePoint;
        /// the explicit-value constructor has no native data and sets it to FullName itself.
        /// </summary>
        public string Target;
        public long Size;
        public DateTime CreationTimeUtc;
        public DateTime LastAccessTimeUtc;
        public DateTime LastWriteTimeUtc;

        public FileSystemEntry(string fullName, long size, FileAttributes attributes, DateTime creationTimeUtc, DateTime lastAccessTimeUtc, DateTime lastWriteTimeUtc)
        {
            this.FullName = fullName;
            this.Target = fullName;
            this.Size = size;
            this.attributes = attributes;
            this.CreationTimeUtc = creationTimeUtc;
            this.LastAccessTimeUtc = lastAccessTimeUtc;
            this.LastWriteTimeUtc = lastWriteTimeUtc;
        }

        public FileSystemEntry(NtFileSystemEntry native)
        {
            this.FullName = native.FullName;
            this.Target = native.Target;
            this.Size = native.Size;
            this.attributes = native.Attributes;
            this.CreationTimeUtc = native.CreationTimeUtc;
            this.LastAccessTimeUtc = native.LastAccessTimeUtc;
            this.LastWriteTimeUtc = native.LastWriteTimeUtc;
        }

        public void Refresh()
        {
            // FullName is never reassigned here, so the entry keeps the path it was created with
            // while all other fields take the current on-disk values.
            NtFileSystemEntry native = NtFileSystem.GetFileSystemEntry(FullName);
            this.Target = native.Target;
            this.Size = native.Size;
            this.attributes = native.Attributes;
            this.CreationTimeUtc = native.CreationTimeUtc;
            this.LastAccessTimeUtc = native.LastAccessTimeUtc;
            this.LastWriteTimeUtc = native.LastWriteTimeUtc;
        }

        public string Name
        {
            // Derived on each read from FullName, so it follows any change to FullName without a
            // refresh.
            get { return FileSystemHelper.GetFileName(FullName); }
        }

        public FileAttributes Attributes
        {
            get { return attributes; }
            set
            {
                // The setter does not store value directly; attributes is updated only by the
                // Refresh that follows the native write.
                NtFileSystem.SetAttributes(FullName, value);
                Refresh();
            }
        }
    }
}
