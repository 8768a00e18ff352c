using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Welmelio.Native.IO {
	public partial class VSSHandler {
		private const Int32 VSS_BT_FULL = 1;

		static private void Check(Int32 hr) {
			if(hr < 0) {
				Marshal.ThrowExceptionForHR(hr);
			}
		}

		/// <summary>
		/// Takes a snapshot of the volume and sets ShadowVolume to its device. With a writer name,
		/// that writer's components are added to the backup. A failure is thrown after everything
		/// done so far has been undone.
		/// </summary>
		public unsafe void Open() {
			IVssBackupComponents* p = null;
			List<VSSWriter> writers = new List<VSSWriter>();
			Guid setId, snapshotId;
			String device;
			if(isOpen) {
				return;
			}
			abnormalAbort = true;
			try {
				Check(VSSImports.CreateVssBackupComponents(&p));
				pBackupComponents = p;
				Check(VSSImports.InitializeForBackup(p));
				Check(VSSImports.SetBackupState(p, writerName != null, false, VSS_BT_FULL));
				Check(VSSImports.GatherWriterMetadata(p, writers));
				foreach(VSSWriter writer in writers) {
					if(writerName != null && String.Equals(writer.Name, writerName, StringComparison.OrdinalIgnoreCase)) {
						writer.ComputeComponentTree();
						foreach(VSSWriterComponent component in writer.Components) {
							if(ShouldAddComponent(component)) {
								Check(VSSImports.AddComponent(p, writer.InstanceID, writer.WriterID, component.Type, component.LogicalPath, component.Name));
							}
						}
					}
				}
				Check(VSSImports.StartSnapshotSet(p, &setId));
				snapshotSetId = setId;
				Check(VSSImports.AddToSnapshotSet(p, NtFileSystem.DeNormalizePath(volume), &snapshotId));
				Check(VSSImports.PrepareForBackup(p));
				Check(VSSImports.DoSnapshotSet(p));
				snapshotCreated = true;
				Check(VSSImports.GetSnapshotDeviceObject(p, snapshotId, out device));
				shadowVolume = device;
				isOpen = true;
			} catch {
				Cleanup();
				throw;
			} finally {
				foreach(VSSWriter writer in writers) {
					writer.Dispose();
				}
			}
		}

		/// <summary>
		/// Ends a backup that went through: the writers are told it completed, and the snapshot
		/// goes away.
		/// </summary>
		public void Close() {
			abnormalAbort = false;
			Cleanup();
		}

		private unsafe void Cleanup() {
			if(pBackupComponents != null) {
				if(snapshotCreated && !abnormalAbort) {
					VSSImports.BackupComplete(pBackupComponents);
				} else {
					VSSImports.AbortBackup(pBackupComponents);
				}
				// Releasing the last reference deletes the (non-persistent) snapshot.
				VSSImports.Release(pBackupComponents);
				pBackupComponents = null;
			}
			snapshotCreated = false;
			isOpen = false;
			shadowVolume = String.Empty;
			snapshotSetId = Guid.Empty;
		}
	}
}
