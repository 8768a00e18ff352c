using System;

namespace Welmelio.Native.IO {
	/// <summary>
	/// One component from a writer's metadata. Its full path is the logical path and the name
	/// joined; a component's parent is the one whose full path is its logical path.
	/// </summary>
	public class VSSWriterComponent {
		private VSSWriterComponent parent;

		public VSSWriterComponent(Int32 type, String logicalPath, String name, Boolean selectableForBackup) {
			Type = type;
			LogicalPath = logicalPath ?? String.Empty;
			Name = name ?? String.Empty;
			SelectableForBackup = selectableForBackup;
			parent = null;
		}

		/// <summary>
		/// VSS_COMPONENT_TYPE: 1 database, 2 file group.
		/// </summary>
		public Int32 Type { get; private set; }
		public String LogicalPath { get; private set; }
		public String Name { get; private set; }
		public Boolean SelectableForBackup { get; private set; }

		public String FullPath {
			get {
				return LogicalPath.Length == 0 ? Name : LogicalPath + @"\" + Name;
			}
		}

		public VSSWriterComponent Parent {
			get {
				return parent;
			}
			set {
				parent = value;
			}
		}

		public Boolean HasSelectableAncestor {
			get {
				for(VSSWriterComponent p = parent; p != null; p = p.Parent) {
					if(p.SelectableForBackup) {
						return true;
					}
				}
				return false;
			}
		}

		public Boolean IsParentOf(VSSWriterComponent component) {
			return String.Equals(component.LogicalPath, FullPath, StringComparison.OrdinalIgnoreCase);
		}
	}
}
