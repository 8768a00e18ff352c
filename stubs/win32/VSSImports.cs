// Stand-in for the Volume Shadow Copy service that VSSHandler reaches through vssapi
// (CreateVssBackupComponents and the IVssBackupComponents calls), compiled in place of Welmelio.Native's
// VSSHandlerImports.Windows.cs when not building on Windows. There is no shadow copy here: the
// "snapshot" of a volume is the volume itself, so its device is the volume's own path. No writers
// are registered. The calls keep the order VSS demands and fail as VSS would when it is broken.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace Welmelio.Native.IO {
	/// <summary>
	/// A backup session; its state lives in VSSImports.
	/// </summary>
	internal struct IVssBackupComponents {
		public Int32 Reserved;
	}

	internal static unsafe class VSSImports {
		private const Int32 E_INVALIDARG = unchecked((Int32)0x80070057);
		private const Int32 VSS_E_BAD_STATE = unchecked((Int32)0x80042301);
		private const Int32 VSS_E_OBJECT_NOT_FOUND = unchecked((Int32)0x80042308);
		private const Int32 VSS_E_VOLUME_NOT_SUPPORTED = unchecked((Int32)0x8004230C);

		private class Session {
			public Boolean Initialized;
			public Guid SnapshotSetId = Guid.Empty;
			public Dictionary<Guid, String> Snapshots = new Dictionary<Guid, String>();
			public Boolean Prepared;
			public Boolean Done;
		}

		private static readonly Dictionary<IntPtr, Session> sessions = new Dictionary<IntPtr, Session>();

		private static Session Get(IVssBackupComponents* p) {
			Session s;
			lock(sessions) {
				return sessions.TryGetValue((IntPtr)p, out s) ? s : null;
			}
		}

		internal static Int32 CreateVssBackupComponents(IVssBackupComponents** ppBackup) {
			IntPtr p = Marshal.AllocHGlobal(sizeof(IVssBackupComponents));
			lock(sessions) {
				sessions[p] = new Session();
			}
			*ppBackup = (IVssBackupComponents*)p;
			return 0;
		}

		internal static Int32 InitializeForBackup(IVssBackupComponents* p) {
			Session s = Get(p);
			if(s == null || s.Initialized) {
				return VSS_E_BAD_STATE;
			}
			s.Initialized = true;
			return 0;
		}

		internal static Int32 SetBackupState(IVssBackupComponents* p, Boolean selectComponents, Boolean backupBootableSystemState, Int32 backupType) {
			Session s = Get(p);
			return s == null || !s.Initialized ? VSS_E_BAD_STATE : 0;
		}

		internal static Int32 GatherWriterMetadata(IVssBackupComponents* p, List<VSSWriter> writers) {
			Session s = Get(p);
			return s == null || !s.Initialized ? VSS_E_BAD_STATE : 0;
		}

		/// <summary>
		/// There are no writers, so no component can be named.
		/// </summary>
		internal static Int32 AddComponent(IVssBackupComponents* p, Guid instanceId, Guid writerId, Int32 componentType, String logicalPath, String componentName) {
			return VSS_E_OBJECT_NOT_FOUND;
		}

		internal static Int32 StartSnapshotSet(IVssBackupComponents* p, Guid* pSnapshotSetId) {
			Session s = Get(p);
			if(s == null || !s.Initialized || s.SnapshotSetId != Guid.Empty) {
				return VSS_E_BAD_STATE;
			}
			s.SnapshotSetId = *pSnapshotSetId = Guid.NewGuid();
			return 0;
		}

		internal static Int32 AddToSnapshotSet(IVssBackupComponents* p, String volumeName, Guid* pSnapshotId) {
			Session s = Get(p);
			if(s == null || s.SnapshotSetId == Guid.Empty || s.Prepared) {
				return VSS_E_BAD_STATE;
			}
			if(String.IsNullOrEmpty(volumeName) || !Directory.Exists(volumeName.Replace('\\', '/'))) {
				return VSS_E_VOLUME_NOT_SUPPORTED;
			}
			*pSnapshotId = Guid.NewGuid();
			s.Snapshots[*pSnapshotId] = volumeName;
			return 0;
		}

		internal static Int32 PrepareForBackup(IVssBackupComponents* p) {
			Session s = Get(p);
			if(s == null || s.Snapshots.Count == 0) {
				return VSS_E_BAD_STATE;
			}
			s.Prepared = true;
			return 0;
		}

		internal static Int32 DoSnapshotSet(IVssBackupComponents* p) {
			Session s = Get(p);
			if(s == null || !s.Prepared) {
				return VSS_E_BAD_STATE;
			}
			s.Done = true;
			return 0;
		}

		/// <summary>
		/// The snapshot's device is the volume it was taken of.
		/// </summary>
		internal static Int32 GetSnapshotDeviceObject(IVssBackupComponents* p, Guid snapshotId, out String device) {
			Session s = Get(p);
			device = null;
			if(s == null || !s.Done) {
				return VSS_E_BAD_STATE;
			}
			if(!s.Snapshots.TryGetValue(snapshotId, out device)) {
				return VSS_E_OBJECT_NOT_FOUND;
			}
			return 0;
		}

		internal static Int32 BackupComplete(IVssBackupComponents* p) {
			Session s = Get(p);
			return s == null || !s.Done ? VSS_E_BAD_STATE : 0;
		}

		internal static Int32 AbortBackup(IVssBackupComponents* p) {
			return Get(p) == null ? E_INVALIDARG : 0;
		}

		internal static UInt32 Release(IVssBackupComponents* p) {
			lock(sessions) {
				if(!sessions.Remove((IntPtr)p)) {
					return 0;
				}
			}
			Marshal.FreeHGlobal((IntPtr)p);
			return 0;
		}
	}
}
