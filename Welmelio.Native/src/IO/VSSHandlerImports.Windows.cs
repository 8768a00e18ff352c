/*
 * Drives the Volume Shadow Copy backup interface by calling COM methods through raw method-table
 * pointers rather than interop wrappers. Method reads an entry from an object's table, and each
 * call casts it to a stdcall function pointer with that method's exact signature. Asynchronous
 * steps go through CallAsync and Wait, which block until done and fold the IVssAsync outcome into
 * one HRESULT, where negative means failure. A caller creates the components object, initializes
 * it before the other calls, and drops its reference with Release.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Welmelio.Native.IO {
	/// <summary>
	/// The IVssBackupComponents COM object: its first field points to the method table.
	/// </summary>
	internal unsafe struct IVssBackupComponents {
		/// <summary>
		/// Method dereferences this pointer to reach the function table.
		/// </summary>
		public void** lpVtbl;
	}

	/// <summary>
	/// The sequential layout must match the native record. The string fields point to memory that
	/// VSS owns and frees in VssFreeSnapshotPropertiesInternal.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal unsafe struct VSS_SNAPSHOT_PROP {
		public Guid m_SnapshotId;
		public Guid m_SnapshotSetId;
		public Int32 m_lSnapshotsCount;
		public Char* m_pwszSnapshotDeviceObject;
		public Char* m_pwszOriginalVolumeName;
		public Char* m_pwszOriginatingMachine;
		public Char* m_pwszServiceMachine;
		public Char* m_pwszExposedName;
		public Char* m_pwszExposedPath;
		public Guid m_ProviderId;
		public Int32 m_lSnapshotAttributes;
		public Int64 m_tsCreationTimestamp;
		public Int32 m_eStatus;
	}

	/// <summary>
	/// Native bools are one byte here, so they map to Byte. The BSTR fields belong to the component
	/// and are freed by FreeComponentInfo.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal unsafe struct VSS_COMPONENTINFO {
		public Int32 type;
		public IntPtr bstrLogicalPath;
		public IntPtr bstrComponentName;
		public IntPtr bstrCaption;
		public Byte* pbIcon;
		public UInt32 cbIcon;
		public Byte bRestoreMetadata;
		public Byte bNotifyOnBackupComplete;
		public Byte bSelectable;
		public Byte bSelectableForRestore;
		public UInt32 dwComponentFlags;
		public UInt32 cFileCount;
		public UInt32 cDatabases;
		public UInt32 cLogFiles;
		public UInt32 cDependencies;
	}

	/// <summary>
	/// The VSS calls VSSHandler makes (Windows only; stubs/win32 stands in elsewhere): vssapi's
	/// exports, and the IVssBackupComponents methods called through its method table. The calls
	/// that run asynchronously wait for their IVssAsync and return its result.
	/// </summary>
	internal static unsafe class VSSImports {
		// Method table slots (vsbackup.h).
		private const Int32 Slot_Release = 2;
		/// <summary>
		/// Indexes count from 0 and include IUnknown's three methods, with Release at 2. A wrong
		/// number calls a different method with a mismatched signature.
		/// </summary>
		private const Int32 Slot_InitializeForBackup = 5;
		private const Int32 Slot_SetBackupState = 6;
		private const Int32 Slot_GatherWriterMetadata = 9;
		private const Int32 Slot_GetWriterMetadataCount = 10;
		private const Int32 Slot_GetWriterMetadata = 11;
		private const Int32 Slot_AddComponent = 13;
		private const Int32 Slot_PrepareForBackup = 14;
		private const Int32 Slot_AbortBackup = 15;
		private const Int32 Slot_BackupComplete = 27;
		private const Int32 Slot_StartSnapshotSet = 36;
		private const Int32 Slot_AddToSnapshotSet = 37;
		private const Int32 Slot_DoSnapshotSet = 38;
		private const Int32 Slot_GetSnapshotProperties = 42;
		// IVssAsync
		private const Int32 Slot_Wait = 4;
		private const Int32 Slot_QueryStatus = 5;
		// IVssExamineWriterMetadata
		private const Int32 Slot_GetIdentity = 3;
		private const Int32 Slot_GetFileCounts = 4;
		private const Int32 Slot_GetComponent = 7;
		// IVssWMComponent
		private const Int32 Slot_GetComponentInfo = 3;
		private const Int32 Slot_FreeComponentInfo = 4;

		/// <summary>
		/// Wait blocks with no time limit.
		/// </summary>
		private const UInt32 INFINITE = 0xFFFFFFFF;

		/// <summary>
		/// On success the new object's pointer is written out, and the caller holds one reference
		/// to it.
		/// </summary>
		[DllImport("vssapi.dll", EntryPoint = "CreateVssBackupComponentsInternal")]
		private static extern Int32 CreateVssBackupComponentsInternal(IVssBackupComponents** ppBackup);

		[DllImport("vssapi.dll")]
		private static extern void VssFreeSnapshotPropertiesInternal(VSS_SNAPSHOT_PROP* pProp);

		private static void* Method(void* com, Int32 slot) {
			// com points to the object, whose first field points to an array of function pointers.
			// Slot 2 reads the third entry, Release.
			return (*(void***)com)[slot];
		}

		private static UInt32 ReleaseObject(void* com) {
			// Returns the remaining reference count.
			return ((delegate* unmanaged[Stdcall]<void*, UInt32>)Method(com, Slot_Release))(com);
		}

		/// <summary>
		/// Waits for an asynchronous call and gives its outcome.
		/// </summary>
		private static Int32 Wait(Int32 hr, void* pAsync) {
			Int32 result = 0;
			// A call that failed to start returns its own HRESULT, and pAsync is not touched
			// because it may be null.
			if(hr < 0) {
				return hr;
			}
			hr = ((delegate* unmanaged[Stdcall]<void*, UInt32, Int32>)Method(pAsync, Slot_Wait))(pAsync, INFINITE);
			if(hr >= 0) {
				// QueryStatus writes the operation's own HRESULT into result. The reserved second
				// output is passed as null.
				hr = ((delegate* unmanaged[Stdcall]<void*, Int32*, Int32*, Int32>)Method(pAsync, Slot_QueryStatus))(pAsync, &result, null);
			}
			// The async object is released even when Wait or QueryStatus failed.
			ReleaseObject(pAsync);
			// A failure from Wait or QueryStatus takes precedence. Otherwise a failing operation
			// result is returned, and positive success statuses are reduced to 0.
			return hr < 0 ? hr : (result < 0 ? result : 0);
		}

		private static Int32 CallAsync(IVssBackupComponents* p, Int32 slot) {
			void* pAsync = null;
			// Every asynchronous method used here takes only an IVssAsync** output, so one
			// signature serves them all.
			Int32 hr = ((delegate* unmanaged[Stdcall]<IVssBackupComponents*, void**, Int32>)Method(p, slot))(p, &pAsync);
			return Wait(hr, pAsync);
		}

		internal static Int32 CreateVssBackupComponents(IVssBackupComponents** ppBackup) {
			return CreateVssBackupComponentsInternal(ppBackup);
		}

		internal static Int32 InitializeForBackup(IVssBackupComponents* p) {
			// Passing a null document starts a fresh backup rather than loading a saved one.
			return ((delegate* unmanaged[Stdcall]<IVssBackupComponents*, IntPtr, Int32>)Method(p, Slot_InitializeForBackup))(p, IntPtr.Zero);
		}

		internal static Int32 SetBackupState(IVssBackupComponents* p, Boolean selectComponents, Boolean backupBootableSystemState, Int32 backupType) {
			// Native bools are passed as Byte. The trailing fourth flag is always 0, meaning
			// false.
			return ((delegate* unmanaged[Stdcall]<IVssBackupComponents*, Byte, Byte, Int32, Byte, Int32>)Method(p, Slot_SetBackupState))(p, (Byte)(selectComponents ? 1 : 0), (Byte)(backupBootableSystemState ? 1 : 0), backupType, 0);
		}

		/// <summary>
		/// Gathers the writers' metadata and adds one VSSWriter, with its components, per writer.
		/// </summary>
		internal static Int32 GatherWriterMetadata(IVssBackupComponents* p, List<VSSWriter> writers) {
			UInt32 count = 0, includeFiles, excludeFiles, components;
			Guid instanceId, writerId;
			IntPtr name;
			Int32 usage, source, hr;
			void* metadata;
			void* component;
			VSS_COMPONENTINFO* info;
			VSSWriter writer;
			// Metadata must finish gathering before the count and the per-writer objects can be
			// read.
			hr = CallAsync(p, Slot_GatherWriterMetadata);
			if(hr >= 0) {
				hr = ((delegate* unmanaged[Stdcall]<IVssBackupComponents*, UInt32*, Int32>)Method(p, Slot_GetWriterMetadataCount))(p, &count);
			}
			// The loop stops at the first failure and returns that HRESULT. Writers already added
			// stay in the list.
			for(UInt32 i = 0; hr >= 0 && i < count; i++) {
				metadata = null;
				// Each metadata object returned here holds a reference that is released at the end
				// of the iteration.
				hr = ((delegate* unmanaged[Stdcall]<IVssBackupComponents*, UInt32, Guid*, void**, Int32>)Method(p, Slot_GetWriterMetadata))(p, i, &instanceId, &metadata);
				if(hr < 0) {
					break;
				}
				name = IntPtr.Zero;
				// GetIdentity overwrites instanceId with the writer's own ids and returns a BSTR
				// name, which is copied and then freed.
				hr = ((delegate* unmanaged[Stdcall]<void*, Guid*, Guid*, IntPtr*, Int32*, Int32*, Int32>)Method(metadata, Slot_GetIdentity))(metadata, &instanceId, &writerId, &name, &usage, &source);
				if(hr >= 0) {
					writer = new VSSWriter(instanceId, writerId, Marshal.PtrToStringBSTR(name));
					Marshal.FreeBSTR(name);
					writers.Add(writer);
					components = 0;
					// Only the component count is used; the include and exclude file counts are
					// read but ignored.
					hr = ((delegate* unmanaged[Stdcall]<void*, UInt32*, UInt32*, UInt32*, Int32>)Method(metadata, Slot_GetFileCounts))(metadata, &includeFiles, &excludeFiles, &components);
					for(UInt32 k = 0; hr >= 0 && k < components; k++) {
						component = null;
						hr = ((delegate* unmanaged[Stdcall]<void*, UInt32, void**, Int32>)Method(metadata, Slot_GetComponent))(metadata, k, &component);
						if(hr >= 0) {
							info = null;
							hr = ((delegate* unmanaged[Stdcall]<void*, VSS_COMPONENTINFO**, Int32>)Method(component, Slot_GetComponentInfo))(component, &info);
							if(hr >= 0) {
								// A null logical path becomes null. The strings are copied before
								// FreeComponentInfo releases the info block.
								writer.Components.Add(new VSSWriterComponent(info->type, info->bstrLogicalPath == IntPtr.Zero ? null : Marshal.PtrToStringBSTR(info->bstrLogicalPath), Marshal.PtrToStringBSTR(info->bstrComponentName), info->bSelectable != 0));
								((delegate* unmanaged[Stdcall]<void*, VSS_COMPONENTINFO*, Int32>)Method(component, Slot_FreeComponentInfo))(component, info);
							}
							ReleaseObject(component);
						}
					}
				}
				// This runs on every path once a metadata object was obtained, even if GetIdentity
				// failed.
				ReleaseObject(metadata);
			}
			return hr;
		}

		internal static Int32 AddComponent(IVssBackupComponents* p, Guid instanceId, Guid writerId, Int32 componentType, String logicalPath, String componentName) {
			// An empty logical path is passed as a null pointer. FreeHGlobal ignores a zero
			// pointer, so the cleanup below still holds.
			IntPtr path = Marshal.StringToHGlobalUni(logicalPath.Length == 0 ? null : logicalPath);
			IntPtr name = Marshal.StringToHGlobalUni(componentName);
			Int32 hr = ((delegate* unmanaged[Stdcall]<IVssBackupComponents*, Guid, Guid, Int32, IntPtr, IntPtr, Int32>)Method(p, Slot_AddComponent))(p, instanceId, writerId, componentType, path, name);
			// Both strings are freed whatever the call returned.
			Marshal.FreeHGlobal(path);
			Marshal.FreeHGlobal(name);
			return hr;
		}

		internal static Int32 StartSnapshotSet(IVssBackupComponents* p, Guid* pSnapshotSetId) {
			// VSS writes the new snapshot set's id through pSnapshotSetId.
			return ((delegate* unmanaged[Stdcall]<IVssBackupComponents*, Guid*, Int32>)Method(p, Slot_StartSnapshotSet))(p, pSnapshotSetId);
		}

		internal static Int32 AddToSnapshotSet(IVssBackupComponents* p, String volumeName, Guid* pSnapshotId) {
			IntPtr volume = Marshal.StringToHGlobalUni(volumeName);
			// A null provider id leaves the choice of provider to VSS, and the new snapshot's id
			// is written through pSnapshotId.
			Int32 hr = ((delegate* unmanaged[Stdcall]<IVssBackupComponents*, IntPtr, Guid, Guid*, Int32>)Method(p, Slot_AddToSnapshotSet))(p, volume, Guid.Empty, pSnapshotId);
			Marshal.FreeHGlobal(volume);
			return hr;
		}

		internal static Int32 PrepareForBackup(IVssBackupComponents* p) {
			return CallAsync(p, Slot_PrepareForBackup);
		}

		internal static Int32 DoSnapshotSet(IVssBackupComponents* p) {
			return CallAsync(p, Slot_DoSnapshotSet);
		}

		/// <summary>
		/// The device of the snapshot, such as \\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy1.
		/// </summary>
		internal static Int32 GetSnapshotDeviceObject(IVssBackupComponents* p, Guid snapshotId, out String device) {
			VSS_SNAPSHOT_PROP prop;
			Int32 hr = ((delegate* unmanaged[Stdcall]<IVssBackupComponents*, Guid, VSS_SNAPSHOT_PROP*, Int32>)Method(p, Slot_GetSnapshotProperties))(p, snapshotId, &prop);
			device = null;
			if(hr >= 0) {
				// The device string is copied before the properties are freed. On failure device
				// stays null.
				device = new String(prop.m_pwszSnapshotDeviceObject);
				VssFreeSnapshotPropertiesInternal(&prop);
			}
			return hr;
		}

		internal static Int32 BackupComplete(IVssBackupComponents* p) {
			return CallAsync(p, Slot_BackupComplete);
		}

		internal static Int32 AbortBackup(IVssBackupComponents* p) {
			// Unlike BackupComplete, this call is synchronous and returns its HRESULT directly.
			return ((delegate* unmanaged[Stdcall]<IVssBackupComponents*, Int32>)Method(p, Slot_AbortBackup))(p);
		}

		internal static UInt32 Release(IVssBackupComponents* p) {
			return ReleaseObject(p);
		}
	}
}
