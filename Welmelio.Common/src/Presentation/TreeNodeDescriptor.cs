/*
 * Extends the shared descriptor for tree nodes with open and closed icons and their keys, plus an
 * optional file id. The id joins equality and hashing, while sorting goes by name alone.
 */
using System;
using System.Drawing;
using Welmelio.Common.IO;

namespace Welmelio.Common.Presentation
{
    public class TreeNodeDescriptor : GenericDescriptor, IEquatable<TreeNodeDescriptor>, IComparable
    {
        public string OpenIconKey;
        public string ClosedIconKey;
        public Icon OpenIcon;
        public Icon ClosedIcon;
        public ulong? FileID;
        
        public TreeNodeDescriptor() { }

        public TreeNodeDescriptor(FileSystemEntry fileEntry) : base(fileEntry) {            
        }

        public bool Equals(TreeNodeDescriptor other) {
            // Needs both the shared fields and the file ids to match; two nodes with no id and
            // equal shared fields are equal.
            if (base.Equals(other)) {
                return (this.FileID == other.FileID);
            }

            return false;
        }

        public override bool Equals(Object obj) {
            if (obj != null && obj is TreeNodeDescriptor) {
                return this.Equals((TreeNodeDescriptor)obj);
            }

            return false;
        }

        public override int GetHashCode() {
            // A missing id adds 0 to the shared hash.
            return base.GetHashCode() + (this.FileID.HasValue ? this.FileID.GetHashCode() : 0);
        }

        public int CompareTo(Object obj) {
            if (obj is TreeNodeDescriptor) {
                TreeNodeDescriptor item = obj as TreeNodeDescriptor;
                // Culture-sensitive comparison of Name; any argument that is not a
                // TreeNodeDescriptor throws ArgumentException.
                return String.Compare(this.Name, item.Name);
            } else {
                throw new ArgumentException("Cant compare ThreeNodeDescriptor with " + obj.GetType().ToString());
            }
        }

    }
}
