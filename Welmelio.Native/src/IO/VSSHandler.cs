/*
 * Holds the state of one shadow-copy session on a volume: the volume in extended \\?\ form, an
 * optional writer name, the IVssBackupComponents pointer, the snapshot set id and the shadow
 * volume path. Initialize sets the starting state, and Dispose(true) passes teardown to Cleanup.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Welmelio.Native.Security;
using Microsoft.Win32;

namespace Welmelio.Native.IO {
	public partial class VSSHandler : IDisposable {
		private Guid snapshotSetId;
		private unsafe IVssBackupComponents* pBackupComponents;
		private Boolean isOpen;
		private Boolean abnormalAbort;
		private Boolean snapshotCreated;
		private String volume;
		private String writerName;
		private String shadowVolume;

		private unsafe void Initialize(String volume, String writerName) {
			this.volume = NtFileSystem.NormalizePath(volume);
			this.writerName = writerName;
			shadowVolume = String.Empty;
			snapshotCreated = false;
			isOpen = false;
			// abnormalAbort starts true, so a session counts as aborted until it is set otherwise.
			abnormalAbort = true;
			snapshotSetId = Guid.Empty;
			pBackupComponents = null;
		}
		
		#region Constructor
		
		public VSSHandler(String volume, String writerName) {
			Initialize(volume, writerName);
		}
		
		public VSSHandler(String volume) {
			Initialize(volume, null);
		}

		#endregion

		#region Properties
		
		public String Volume {
			get {
				return volume;
			}
		}
		
		public String WriterName {
			get {
				return writerName;
			}
		}

		public String ShadowVolume {
			get {
				return shadowVolume;
			}
		}

		public Boolean IsOpen {
			get {
				return isOpen;
			}
		}

		#endregion

		#region Methods
		
		private Boolean ShouldAddComponent(VSSWriterComponent component) {
			// A component is added when it is selectable itself or when no ancestor is selectable.
			// A component that is not selectable but has a selectable ancestor is skipped.
			if (component.SelectableForBackup || !component.HasSelectableAncestor) {
				return true;
			} else {
				return false;
			}
		}

		protected virtual void Dispose(Boolean disposing) {
			if(disposing) {
                this.Cleanup();
			}
		}

		public void Dispose() {
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		#endregion
	}
}
