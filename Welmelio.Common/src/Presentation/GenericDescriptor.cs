/*
 * Holds the display data that list and tree items share: name, path, size, UTC timestamps, context
 * menu, handler id and free custom data. Subclasses fill it either with defaults or from a
 * FileSystemEntry. Value equality and a matching hash let instances be compared and used as keys.
 * Equality looks only at Name, HandlerGuid, Size, the three timestamps, ContextMenu and
 * CustomData, so FullName, DisplayOptions and remotelyManaged play no part in it.
 */
using System;
using System.Windows.Forms;
using Welmelio.Common.IO;

namespace Welmelio.Common.Presentation
{
    public abstract class GenericDescriptor : IEquatable<GenericDescriptor>
    {
        public string Name;
        public string FullName;
        public long Size;

        public DateTime CreateTimeUtc;
        public DateTime LastWriteTimeUtc;
        public DateTime LastAccessTimeUtc;

        public ContextMenuStrip ContextMenu;

        public DisplayOptions DisplayOptions;

        public Guid HandlerGuid;

        /// <summary>
        /// Indicates whether this item is remotely managed. If it is remotely managed there are no modify operations
        /// such as remove, rename or new file operations that can be called from this remote target.
        /// </summary>
        public bool remotelyManaged;

        public object CustomData;

        /// <summary>
        /// Starts with empty strings rather than null so that name-based equality, hashing and
        /// sorting work on a blank item; Size stays 0 and all three times hold the DateTime
        /// minimum.
        /// </summary>
        protected GenericDescriptor() {
            this.Name = string.Empty;
            this.FullName = string.Empty;
            this.CreateTimeUtc = DateTime.MinValue.ToUniversalTime();
            this.LastWriteTimeUtc = DateTime.MinValue.ToUniversalTime();
            this.LastAccessTimeUtc = DateTime.MinValue.ToUniversalTime();
            this.HandlerGuid = Guid.Empty;
        }

        /// <summary>
        /// Applies the same defaults first, then overwrites them from the entry, so only fields the
        /// entry does not supply (context menu, display options, handler id, custom data) keep
        /// their defaults.
        /// </summary>
        protected GenericDescriptor(FileSystemEntry fileEntry) 
        {
            this.Name = string.Empty;
            this.FullName = string.Empty;
            this.CreateTimeUtc = DateTime.MinValue.ToUniversalTime();
            this.LastWriteTimeUtc = DateTime.MinValue.ToUniversalTime();
            this.LastAccessTimeUtc = DateTime.MinValue.ToUniversalTime();
            this.HandlerGuid = Guid.Empty;

            this.Name = fileEntry.Name;
            this.FullName = fileEntry.FullName;
            this.Size = fileEntry.Size;
            this.CreateTimeUtc = fileEntry.CreationTimeUtc;
            this.LastAccessTimeUtc = fileEntry.LastAccessTimeUtc;
            this.LastWriteTimeUtc = fileEntry.LastWriteTimeUtc;
        }

        /// <summary>
        /// Compares field by field and returns at the first difference. ContextMenu and CustomData
        /// use their own Equals, and two nulls count as equal. Times compare by ticks, and a null
        /// argument gives false.
        /// </summary>
        public bool Equals(GenericDescriptor other) {
            if (other != null) {
                if (this.Name != other.Name) return false;
                if (this.HandlerGuid != other.HandlerGuid) return false;
                if (this.Size != other.Size) return false;
                if (this.CreateTimeUtc != other.CreateTimeUtc) return false;
                if (this.LastWriteTimeUtc != other.LastWriteTimeUtc) return false;
                if (this.LastAccessTimeUtc != other.LastAccessTimeUtc) return false;
                if (this.ContextMenu != null ? !this.ContextMenu.Equals(other.ContextMenu) : other.ContextMenu != null) return false;
                if (this.CustomData != null ? !this.CustomData.Equals(other.CustomData) : other.CustomData != null) return false;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Routes any GenericDescriptor to the typed comparison; null and objects of other types
        /// give false.
        /// </summary>
        public override bool Equals(Object obj) {
            if (obj != null && obj is GenericDescriptor) {
                return this.Equals((GenericDescriptor)obj);
            }

            return false;
        }

        /// <summary>
        /// The hash covers the fields Equals compares, so equal descriptors hash alike.
        /// </summary>
        public override int GetHashCode() {
            // The sum wraps on overflow in the default unchecked context. Name must not be null
            // here, although Equals handles null names without trouble.
            return this.Name.GetHashCode() +
                this.HandlerGuid.GetHashCode() +
                this.Size.GetHashCode() +
                this.CreateTimeUtc.GetHashCode() +
                this.LastWriteTimeUtc.GetHashCode() +
                this.LastAccessTimeUtc.GetHashCode() +
                (this.ContextMenu != null ? this.ContextMenu.GetHashCode() : 0) +
                (this.CustomData != null ? this.CustomData.GetHashCode() : 0);
        }
    }
}
