/*
 * Describes one writer by instance id, writer id and name, and keeps its components in a list that
 * ComputeComponentTree links into a parent hierarchy. Cleanup, run from Dispose(true), clears both
 * lists and sets them to null, after which Components returns null.
 */
using System;
using System.Collections.Generic;

namespace Welmelio.Native.IO {
	public class VSSWriter : IDisposable {
		private List<VSSWriterComponent> components;
		private List<VSSWriterComponent> componentTree;
		private Guid instanceId;
		private String name;
		private Guid writerId;
		
		#region Constructors
		
		private void InitWriter(Guid instanceId, Guid writerId, String name) {
			components = new List<VSSWriterComponent>();
			componentTree = null;
			this.instanceId = instanceId;
			this.writerId = writerId;
			this.name = name;			
		}
		
		public VSSWriter(Guid instanceId, Guid writerId, String name) {
			InitWriter(instanceId, writerId, name);
		}

		public VSSWriter() {
			InitWriter(Guid.Empty, Guid.Empty, null);
		}

		#endregion
		
		private void Cleanup() {
			if(components != null) {
				components.Clear();
				components = null;
			}
			if(componentTree != null) {
				componentTree.Clear();
				componentTree = null;
			}
		}

		#region Properties
		
		public List<VSSWriterComponent> Components {
			get {
				return components;
			}
		}
		
		public Guid InstanceID {
			get {
				return instanceId;
			}
			set {
				instanceId = value;
			}
		}

		public Guid WriterID {
			get {
				return writerId;
			}
			set {
				writerId = value;
			}
		}

		public String Name {
			get {
				return name;
			}
			set {
				name = value;
			}
		}
		
		#endregion

		#region Methods
		
		/// <summary>
		/// For each component, the first other component whose IsParentOf accepts it becomes its
		/// Parent, and later matches are ignored. A component with no match keeps the Parent it
		/// already had. The work is quadratic: 100 components mean up to 9,900 checks.
		/// </summary>
		public void ComputeComponentTree() {
			Int32 i, k;
			for(i = 0; i < components.Count; i++) {
				var component = components[i];
				for(k = 0; k < components.Count; k++) {
					if(k != i) {
						var candidate = components[k];
						if(candidate.IsParentOf(component)) {
							component.Parent = candidate;
							break;
						}
					}
				}
			}
		}

		protected virtual void Dispose(Boolean disposing) {
			if(disposing) {
				Cleanup();
			}
		}

		public void Dispose() {
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}
		
		#endregion
	}
}
