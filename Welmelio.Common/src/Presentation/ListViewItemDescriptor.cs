/*
 * Extends the shared descriptor with icon data and an optional file id for list-view rows. The id
 * joins equality and hashing, while ordering goes by name alone.
 */
using System;
using System.Drawing;
using Welmelio.Common.IO;

namespace Welmelio.Common.Presentation
{
    public class ListViewItemDescriptor : GenericDescriptor, IEquatable<ListViewItemDescriptor>, IComparable 
    {
        public string IconKey;
        public Icon SmallIcon;
        public Icon BigIcon;
        public ulong? FileID;

        public ListViewItemDescriptor() { }

        public ListViewItemDescriptor(FileSystemEntry fileEntry) : base(fileEntry) {
        }

        /// <summary>
        /// Base equality runs first and also rejects null. Nullable == treats two missing ids as
        /// equal and treats a missing id as unequal to any value.
        /// </summary>
        public bool Equals(ListViewItemDescriptor other) {
            if (base.Equals(other)) {
                return (this.FileID == other.FileID);
            }

            return false;
        }

        public override bool Equals(Object obj) {
            if (obj != null && obj is ListViewItemDescriptor) {
                return this.Equals((ListViewItemDescriptor)obj);
            }

            return false;
        }

        public override int GetHashCode() {
            // A missing id adds 0, so such an item hashes to the base part alone.
            return base.GetHashCode() + (this.FileID.HasValue ? this.FileID.GetHashCode() : 0);
        }
       
        // Implements the CompareTo method of the IComparable interface.
        public int CompareTo(Object obj) {
            if (obj is ListViewItemDescriptor) {
                ListViewItemDescriptor item = obj as ListViewItemDescriptor;
                // Uses culture-sensitive String.Compare on Name only, so two rows with the same
                // name sort as equal even when Equals says they differ; a null Name sorts first.
                return String.Compare(this.Name, item.Name);
            } else {
                throw new ArgumentException("Unable to compare ListViewItemDescriptor to " + obj.GetType().ToString());
            }
        }

    }
}
