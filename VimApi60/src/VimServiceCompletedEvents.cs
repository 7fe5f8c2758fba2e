/*
 * Declares the handler delegates and event-argument classes for the client's asynchronous storage,
 * Vffs, VFlash, virtual NIC, vsan, options and compliance calls. Each argument class keeps the raw
 * results array handed to its internal constructor, and passes the error, cancel flag and user
 * state on to AsyncCompletedEventArgs. Reading Result first calls RaiseExceptionIfNecessary, which
 * throws if the call failed or was cancelled, and only then casts results[0] to the operation's
 * result type. A handler should check Error and Cancelled before it reads Result, so that the
 * throw does not escape from the handler.
 */
namespace VimApi60
{
    using System.ComponentModel;

    // Completion delegates and arguments of the VimService events, as the generated client declares them:
    // an operation without a result completes with AsyncCompletedEventArgs.

    public delegate void QueryPathSelectionPolicyOptionsCompletedEventHandler(object sender, QueryPathSelectionPolicyOptionsCompletedEventArgs e);

    public partial class QueryPathSelectionPolicyOptionsCompletedEventArgs : AsyncCompletedEventArgs
    {
        /// <summary>
        /// This is the array the client collected for the finished call, kept as passed in. Index 0
        /// holds the operation's return value, and code outside the class reaches it only through
        /// Result.
        /// </summary>
        private object[] results;

        /// <summary>
        /// The constructor is internal, so only code in this assembly creates these arguments.
        /// exception, cancelled and userState go to the base class, which exposes them as Error,
        /// Cancelled and UserState.
        /// </summary>
        internal QueryPathSelectionPolicyOptionsCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            // The array is stored as is; it is only read when Result is accessed.
            this.results = results;
        }

        public HostPathSelectionPolicyOption[] Result
        {
            get
            {
                // This throws a TargetInvocationException wrapping Error when the call failed, or
                // an InvalidOperationException when it was cancelled. Result therefore never hands
                // out a value from a failed or cancelled call.
                this.RaiseExceptionIfNecessary();
                // A null at index 0 passes through the array cast as null, as it does when the
                // response had no returnval. An object of any other type throws
                // InvalidCastException.
                return ((HostPathSelectionPolicyOption[])(this.results[0]));
            }
        }
    }

    /// <summary>
    /// This has the same shape as the path selection policy arguments, but its Result is an array
    /// of HostStorageArrayTypePolicyOption.
    /// </summary>
    public delegate void QueryStorageArrayTypePolicyOptionsCompletedEventHandler(object sender, QueryStorageArrayTypePolicyOptionsCompletedEventArgs e);

    public partial class QueryStorageArrayTypePolicyOptionsCompletedEventArgs : AsyncCompletedEventArgs
    {
        private object[] results;

        /// <summary>
        /// userState is whatever the caller passed when it started the call, so a handler can tell
        /// apart several outstanding queries of the same kind.
        /// </summary>
        internal QueryStorageArrayTypePolicyOptionsCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        /// <summary>
        /// Result is not cached: every read repeats the check, so reading it again after a failure
        /// throws again.
        /// </summary>
        public HostStorageArrayTypePolicyOption[] Result
        {
            get
            {
                this.RaiseExceptionIfNecessary();
                // Only index 0 is read; any further items in results are ignored.
                return ((HostStorageArrayTypePolicyOption[])(this.results[0]));
            }
        }
    }

    /// <summary>
    /// UpdateScsiLunDisplayName returns nothing, so a handler tells success only from Error being
    /// null and Cancelled being false.
    /// </summary>
    public delegate void UpdateScsiLunDisplayNameCompletedEventHandler(object sender, AsyncCompletedEventArgs e);

    /// <summary>
    /// DetachScsiLun completes with no result, whereas DetachScsiLunEx_Task below completes with a
    /// task reference.
    /// </summary>
    public delegate void DetachScsiLunCompletedEventHandler(object sender, AsyncCompletedEventArgs e);

    public delegate void DetachScsiLunEx_TaskCompletedEventHandler(object sender, DetachScsiLunEx_TaskCompletedEventArgs e);

    public partial class DetachScsiLunEx_TaskCompletedEventArgs : AsyncCompletedEventArgs
    {
        private object[] results;

        internal DetachScsiLunEx_TaskCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        /// <summary>
        /// For a _Task operation the result is a reference to the server-side task, so this event
        /// means the request was accepted, not that the detach has finished. The task must be
        /// followed separately.
        /// </summary>
        public ManagedObjectReference Result
        {
            get
            {
                this.RaiseExceptionIfNecessary();
                // A null reference at index 0 comes through as a null task reference, not as an
                // error.
                return ((ManagedObjectReference)(this.results[0]));
            }
        }
    }

    /// <summary>
    /// DeleteScsiLunState and AttachScsiLun share the no-result signature, so one method taking
    /// AsyncCompletedEventArgs can handle both events.
    /// </summary>
    public delegate void DeleteScsiLunStateCompletedEventHandler(object sender, AsyncCompletedEventArgs e);

    public delegate void AttachScsiLunCompletedEventHandler(object sender, AsyncCompletedEventArgs e);

    /// <summary>
    /// AttachScsiLunEx_Task mirrors the detach task variant: its own argument class carries a task
    /// reference.
    /// </summary>
    public delegate void AttachScsiLunEx_TaskCompletedEventHandler(object sender, AttachScsiLunEx_TaskCompletedEventArgs e);

    public partial class AttachScsiLunEx_TaskCompletedEventArgs : AsyncCompletedEventArgs
    {
        private object[] results;

        internal AttachScsiLunEx_TaskCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        public ManagedObjectReference Result
        {
            get
            {
                // The check runs before the cast, so a failed attach throws here instead of
                // returning a null reference.
                this.RaiseExceptionIfNecessary();
                return ((ManagedObjectReference)(this.results[0]));
            }
        }
    }

    /// <summary>
    /// RefreshStorageSystem, DiscoverFcoeHbas and MarkForRemoval have no return value. When one
    /// handler serves several calls, UserState is the only way to tell which call it is answering.
    /// </summary>
    public delegate void RefreshStorageSystemCompletedEventHandler(object sender, AsyncCompletedEventArgs e);

    public delegate void DiscoverFcoeHbasCompletedEventHandler(object sender, AsyncCompletedEventArgs e);

    public delegate void MarkForRemovalCompletedEventHandler(object sender, AsyncCompletedEventArgs e);

    public delegate void FormatVffsCompletedEventHandler(object sender, FormatVffsCompletedEventArgs e);

    public partial class FormatVffsCompletedEventArgs : AsyncCompletedEventArgs
    {
        private object[] results;

        internal FormatVffsCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        /// <summary>
        /// FormatVffs returns a HostVffsVolume directly rather than a task reference, so Result
        /// holds the volume description itself.
        /// </summary>
        public HostVffsVolume Result
        {
            get
            {
                // If the call failed, reading Result rethrows here, wrapped in a
                // TargetInvocationException.
                this.RaiseExceptionIfNecessary();
                return ((HostVffsVolume)(this.results[0]));
            }
        }
    }

    /// <summary>
    /// From ExtendVffs through RescanVffs, every Vffs operation returns nothing and uses the plain
    /// AsyncCompletedEventArgs.
    /// </summary>
    public delegate void ExtendVffsCompletedEventHandler(object sender, AsyncCompletedEventArgs e);

    public delegate void DestroyVffsCompletedEventHandler(object sender, AsyncCompletedEventArgs e);

    public delegate void MountVffsVolumeCompletedEventHandler(object sender, AsyncCompletedEventArgs e);

    public delegate void UnmountVffsVolumeCompletedEventHandler(object sender, AsyncCompletedEventArgs e);

    public delegate void DeleteVffsVolumeStateCompletedEventHandler(object sender, AsyncCompletedEventArgs e);

    public delegate void RescanVffsCompletedEventHandler(object sender, AsyncCompletedEventArgs e);

    public delegate void QueryAvailableSsdsCompletedEventHandler(object sender, QueryAvailableSsdsCompletedEventArgs e);

    public partial class QueryAvailableSsdsCompletedEventArgs : AsyncCompletedEventArgs
    {
        private object[] results;

        internal QueryAvailableSsdsCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        /// <summary>
        /// QueryAvailableSsds returns an array of HostScsiDisk. The cast keeps whatever the
        /// serializer placed at index 0, so a null Result and an empty array are different
        /// outcomes.
        /// </summary>
        public HostScsiDisk[] Result
        {
            get
            {
                this.RaiseExceptionIfNecessary();
                return ((HostScsiDisk[])(this.results[0]));
            }
        }
    }

    /// <summary>
    /// SetNFSUser and ChangeNFSUserPassword complete without a result; a rejected request shows
    /// only in Error.
    /// </summary>
    public delegate void SetNFSUserCompletedEventHandler(object sender, AsyncCompletedEventArgs e);

    public delegate void ChangeNFSUserPasswordCompletedEventHandler(object sender, AsyncCompletedEventArgs e);

    public delegate void QueryNFSUserCompletedEventHandler(object sender, QueryNFSUserCompletedEventArgs e);

    public partial class QueryNFSUserCompletedEventArgs : AsyncCompletedEventArgs
    {
        private object[] results;

        internal QueryNFSUserCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        /// <summary>
        /// QueryNFSUser is the one NFS user operation here that returns data, a single
        /// HostNasVolumeUserInfo.
        /// </summary>
        public HostNasVolumeUserInfo Result
        {
            get
            {
                this.RaiseExceptionIfNecessary();
                return ((HostNasVolumeUserInfo)(this.results[0]));
            }
        }
    }

    /// <summary>
    /// ClearNFSUser, like SetNFSUser, gives its handler no result.
    /// </summary>
    public delegate void ClearNFSUserCompletedEventHandler(object sender, AsyncCompletedEventArgs e);

    /// <summary>
    /// TurnDiskLocatorLedOn_Task and TurnDiskLocatorLedOff_Task have identical argument classes
    /// apart from their names, each exposing a task reference.
    /// </summary>
    public delegate void TurnDiskLocatorLedOn_TaskCompletedEventHandler(object sender, TurnDiskLocatorLedOn_TaskCompletedEventArgs e);

    public partial class TurnDiskLocatorLedOn_TaskCompletedEventArgs : AsyncCompletedEventArgs
    {
        private object[] results;

        internal TurnDiskLocatorLedOn_TaskCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        public ManagedObjectReference Result
        {
            get
            {
                this.RaiseExceptionIfNecessary();
                // The task reference only identifies the LED change on the server; its outcome is
                // not part of this event.
                return ((ManagedObjectReference)(this.results[0]));
            }
        }
    }

    public delegate void TurnDiskLocatorLedOff_TaskCompletedEventHandler(object sender, TurnDiskLocatorLedOff_TaskCompletedEventArgs e);

    public partial class TurnDiskLocatorLedOff_TaskCompletedEventArgs : AsyncCompletedEventArgs
    {
        private object[] results;

        internal TurnDiskLocatorLedOff_TaskCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        public ManagedObjectReference Result
        {
            get
            {
                this.RaiseExceptionIfNecessary();
                return ((ManagedObjectReference)(this.results[0]));
            }
        }
    }

    /// <summary>
    /// The MarkAs..._Task operations come in pairs of opposite meaning with identical shapes, and
    /// each event gives back a task reference.
    /// </summary>
    public delegate void MarkAsSsd_TaskCompletedEventHandler(object sender, MarkAsSsd_TaskCompletedEventArgs e);

    public partial class MarkAsSsd_TaskCompletedEventArgs : AsyncCompletedEventArgs
    {
        private object[] results;

        internal MarkAsSsd_TaskCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        public ManagedObjectReference Result
        {
            get
            {
                // The exception check comes first, so a handler that reads Result without checking
                // Error can throw from inside the handler itself.
                this.RaiseExceptionIfNecessary();
                return ((ManagedObjectReference)(this.results[0]));
            }
        }
    }

    public delegate void MarkAsNonSsd_TaskCompletedEventHandler(object sender, MarkAsNonSsd_TaskCompletedEventArgs e);

    public partial class MarkAsNonSsd_TaskCompletedEventArgs : AsyncCompletedEventArgs
    {
        private object[] results;

        internal MarkAsNonSsd_TaskCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        public ManagedObjectReference Result
        {
            get
            {
                this.RaiseExceptionIfNecessary();
                return ((ManagedObjectReference)(this.results[0]));
            }
        }
    }

    /// <summary>
    /// MarkAsLocal_Task and MarkAsNonLocal_Task follow the same pattern as the Ssd pair.
    /// </summary>
    public delegate void MarkAsLocal_TaskCompletedEventHandler(object sender, MarkAsLocal_TaskCompletedEventArgs e);

    public partial class MarkAsLocal_TaskCompletedEventArgs : AsyncCompletedEventArgs
    {
        private object[] results;

        internal MarkAsLocal_TaskCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        public ManagedObjectReference Result
        {
            get
            {
                this.RaiseExceptionIfNecessary();
                return ((ManagedObjectReference)(this.results[0]));
            }
        }
    }

    public delegate void MarkAsNonLocal_TaskCompletedEventHandler(object sender, MarkAsNonLocal_TaskCompletedEventArgs e);

    public partial class MarkAsNonLocal_TaskCompletedEventArgs : AsyncCompletedEventArgs
    {
        private object[] results;

        internal MarkAsNonLocal_TaskCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        public ManagedObjectReference Result
        {
            get
            {
                this.RaiseExceptionIfNecessary();
                return ((ManagedObjectReference)(this.results[0]));
            }
        }
    }

    /// <summary>
    /// ConfigureVFlashResourceEx_Task is the task-returning operation, whereas
    /// HostConfigureVFlashResource below completes with no result.
    /// </summary>
    public delegate void ConfigureVFlashResourceEx_TaskCompletedEventHandler(object sender, ConfigureVFlashResourceEx_TaskCompletedEventArgs e);

    public partial class ConfigureVFlashResourceEx_TaskCompletedEventArgs : AsyncCompletedEventArgs
    {
        private object[] results;

        internal ConfigureVFlashResourceEx_TaskCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        public ManagedObjectReference Result
        {
            get
            {
                // If the call was cancelled and no error was recorded, Result throws
                // InvalidOperationException instead of returning null.
                this.RaiseExceptionIfNecessary();
                return ((ManagedObjectReference)(this.results[0]));
            }
        }
    }

    /// <summary>
    /// HostConfigureVFlashResource, HostRemoveVFlashResource and HostConfigVFlashCache all return
    /// nothing.
    /// </summary>
    public delegate void HostConfigureVFlashResourceCompletedEventHandler(object sender, AsyncCompletedEventArgs e);

    public delegate void HostRemoveVFlashResourceCompletedEventHandler(object sender, AsyncCompletedEventArgs e);

    public delegate void HostConfigVFlashCacheCompletedEventHandler(object sender, AsyncCompletedEventArgs e);

    public delegate void HostGetVFlashModuleDefaultConfigCompletedEventHandler(object sender, HostGetVFlashModuleDefaultConfigCompletedEventArgs e);

    public partial class HostGetVFlashModuleDefaultConfigCompletedEventArgs : AsyncCompletedEventArgs
    {
        private object[] results;

        internal HostGetVFlashModuleDefaultConfigCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        /// <summary>
        /// HostGetVFlashModuleDefaultConfig returns a VirtualDiskVFlashCacheConfigInfo object
        /// itself, not a task.
        /// </summary>
        public VirtualDiskVFlashCacheConfigInfo Result
        {
            get
            {
                this.RaiseExceptionIfNecessary();
                return ((VirtualDiskVFlashCacheConfigInfo)(this.results[0]));
            }
        }
    }

    /// <summary>
    /// UpdateIpConfig, SelectVnic and DeselectVnic complete without results.
    /// </summary>
    public delegate void UpdateIpConfigCompletedEventHandler(object sender, AsyncCompletedEventArgs e);

    public delegate void SelectVnicCompletedEventHandler(object sender, AsyncCompletedEventArgs e);

    public delegate void DeselectVnicCompletedEventHandler(object sender, AsyncCompletedEventArgs e);

    public delegate void QueryNetConfigCompletedEventHandler(object sender, QueryNetConfigCompletedEventArgs e);

    public partial class QueryNetConfigCompletedEventArgs : AsyncCompletedEventArgs
    {
        private object[] results;

        internal QueryNetConfigCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        /// <summary>
        /// QueryNetConfig returns a single VirtualNicManagerNetConfig, and a null at index 0 comes
        /// through as null.
        /// </summary>
        public VirtualNicManagerNetConfig Result
        {
            get
            {
                this.RaiseExceptionIfNecessary();
                return ((VirtualNicManagerNetConfig)(this.results[0]));
            }
        }
    }

    /// <summary>
    /// The ForNicType variants of select and deselect also complete without a result.
    /// </summary>
    public delegate void SelectVnicForNicTypeCompletedEventHandler(object sender, AsyncCompletedEventArgs e);

    public delegate void DeselectVnicForNicTypeCompletedEventHandler(object sender, AsyncCompletedEventArgs e);

    public delegate void QueryCmmdsCompletedEventHandler(object sender, QueryCmmdsCompletedEventArgs e);

    public partial class QueryCmmdsCompletedEventArgs : AsyncCompletedEventArgs
    {
        private object[] results;

        internal QueryCmmdsCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        /// <summary>
        /// QueryCmmds returns its data as one string, so the cast is to string and any parsing is
        /// left to the handler.
        /// </summary>
        public string Result
        {
            get
            {
                this.RaiseExceptionIfNecessary();
                return ((string)(this.results[0]));
            }
        }
    }

    public delegate void QueryPhysicalVsanDisksCompletedEventHandler(object sender, QueryPhysicalVsanDisksCompletedEventArgs e);

    public partial class QueryPhysicalVsanDisksCompletedEventArgs : AsyncCompletedEventArgs
    {
        private object[] results;

        internal QueryPhysicalVsanDisksCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        /// <summary>
        /// QueryPhysicalVsanDisks also gives back a single string rather than typed objects.
        /// </summary>
        public string Result
        {
            get
            {
                this.RaiseExceptionIfNecessary();
                return ((string)(this.results[0]));
            }
        }
    }

    public delegate void QueryVsanObjectsCompletedEventHandler(object sender, QueryVsanObjectsCompletedEventArgs e);

    public partial class QueryVsanObjectsCompletedEventArgs : AsyncCompletedEventArgs
    {
        private object[] results;

        internal QueryVsanObjectsCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        /// <summary>
        /// QueryVsanObjects has the same single-string result.
        /// </summary>
        public string Result
        {
            get
            {
                this.RaiseExceptionIfNecessary();
                return ((string)(this.results[0]));
            }
        }
    }

    public delegate void QueryObjectsOnPhysicalVsanDiskCompletedEventHandler(object sender, QueryObjectsOnPhysicalVsanDiskCompletedEventArgs e);

    public partial class QueryObjectsOnPhysicalVsanDiskCompletedEventArgs : AsyncCompletedEventArgs
    {
        private object[] results;

        internal QueryObjectsOnPhysicalVsanDiskCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        /// <summary>
        /// QueryObjectsOnPhysicalVsanDisk likewise returns one string.
        /// </summary>
        public string Result
        {
            get
            {
                this.RaiseExceptionIfNecessary();
                return ((string)(this.results[0]));
            }
        }
    }

    public delegate void AbdicateDomOwnershipCompletedEventHandler(object sender, AbdicateDomOwnershipCompletedEventArgs e);

    public partial class AbdicateDomOwnershipCompletedEventArgs : AsyncCompletedEventArgs
    {
        private object[] results;

        internal AbdicateDomOwnershipCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        /// <summary>
        /// AbdicateDomOwnership returns a string array. A null Result means no array came back, not
        /// a failure, since failures throw before the cast.
        /// </summary>
        public string[] Result
        {
            get
            {
                this.RaiseExceptionIfNecessary();
                return ((string[])(this.results[0]));
            }
        }
    }

    public delegate void QueryVsanStatisticsCompletedEventHandler(object sender, QueryVsanStatisticsCompletedEventArgs e);

    public partial class QueryVsanStatisticsCompletedEventArgs : AsyncCompletedEventArgs
    {
        private object[] results;

        internal QueryVsanStatisticsCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        /// <summary>
        /// QueryVsanStatistics also returns a single string.
        /// </summary>
        public string Result
        {
            get
            {
                this.RaiseExceptionIfNecessary();
                return ((string)(this.results[0]));
            }
        }
    }

    /// <summary>
    /// ReconfigureDomObject completes without a result.
    /// </summary>
    public delegate void ReconfigureDomObjectCompletedEventHandler(object sender, AsyncCompletedEventArgs e);

    public delegate void QuerySyncingVsanObjectsCompletedEventHandler(object sender, QuerySyncingVsanObjectsCompletedEventArgs e);

    public partial class QuerySyncingVsanObjectsCompletedEventArgs : AsyncCompletedEventArgs
    {
        private object[] results;

        internal QuerySyncingVsanObjectsCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        public string Result
        {
            get
            {
                // QuerySyncingVsanObjects returns a string as well, read only after the exception
                // check.
                this.RaiseExceptionIfNecessary();
                return ((string)(this.results[0]));
            }
        }
    }

    public delegate void RunVsanPhysicalDiskDiagnosticsCompletedEventHandler(object sender, RunVsanPhysicalDiskDiagnosticsCompletedEventArgs e);

    public partial class RunVsanPhysicalDiskDiagnosticsCompletedEventArgs : AsyncCompletedEventArgs
    {
        private object[] results;

        internal RunVsanPhysicalDiskDiagnosticsCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        /// <summary>
        /// RunVsanPhysicalDiskDiagnostics returns an array of typed result objects instead of a
        /// string.
        /// </summary>
        public HostVsanInternalSystemVsanPhysicalDiskDiagnosticsResult[] Result
        {
            get
            {
                this.RaiseExceptionIfNecessary();
                return ((HostVsanInternalSystemVsanPhysicalDiskDiagnosticsResult[])(this.results[0]));
            }
        }
    }

    public delegate void GetVsanObjExtAttrsCompletedEventHandler(object sender, GetVsanObjExtAttrsCompletedEventArgs e);

    public partial class GetVsanObjExtAttrsCompletedEventArgs : AsyncCompletedEventArgs
    {
        private object[] results;

        internal GetVsanObjExtAttrsCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        public string Result
        {
            get
            {
                // GetVsanObjExtAttrs returns a string too.
                this.RaiseExceptionIfNecessary();
                return ((string)(this.results[0]));
            }
        }
    }

    public delegate void ReconfigurationSatisfiableCompletedEventHandler(object sender, ReconfigurationSatisfiableCompletedEventArgs e);

    public partial class ReconfigurationSatisfiableCompletedEventArgs : AsyncCompletedEventArgs
    {
        private object[] results;

        internal ReconfigurationSatisfiableCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        /// <summary>
        /// ReconfigurationSatisfiable and CanProvisionObjects both yield VsanPolicySatisfiability
        /// arrays, yet they keep separate delegate and argument types. A handler written for one
        /// cannot be attached to the other's event.
        /// </summary>
        public VsanPolicySatisfiability[] Result
        {
            get
            {
                this.RaiseExceptionIfNecessary();
                return ((VsanPolicySatisfiability[])(this.results[0]));
            }
        }
    }

    public delegate void CanProvisionObjectsCompletedEventHandler(object sender, CanProvisionObjectsCompletedEventArgs e);

    public partial class CanProvisionObjectsCompletedEventArgs : AsyncCompletedEventArgs
    {
        private object[] results;

        internal CanProvisionObjectsCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        public VsanPolicySatisfiability[] Result
        {
            get
            {
                // The cast to VsanPolicySatisfiability[] is the same as the one for
                // ReconfigurationSatisfiable.
                this.RaiseExceptionIfNecessary();
                return ((VsanPolicySatisfiability[])(this.results[0]));
            }
        }
    }

    public delegate void DeleteVsanObjectsCompletedEventHandler(object sender, DeleteVsanObjectsCompletedEventArgs e);

    public partial class DeleteVsanObjectsCompletedEventArgs : AsyncCompletedEventArgs
    {
        private object[] results;

        internal DeleteVsanObjectsCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        /// <summary>
        /// DeleteVsanObjects returns an array of HostVsanInternalSystemDeleteVsanObjectsResult
        /// rather than a task.
        /// </summary>
        public HostVsanInternalSystemDeleteVsanObjectsResult[] Result
        {
            get
            {
                this.RaiseExceptionIfNecessary();
                return ((HostVsanInternalSystemDeleteVsanObjectsResult[])(this.results[0]));
            }
        }
    }

    public delegate void UpgradeVsanObjectsCompletedEventHandler(object sender, UpgradeVsanObjectsCompletedEventArgs e);

    public partial class UpgradeVsanObjectsCompletedEventArgs : AsyncCompletedEventArgs
    {
        private object[] results;

        internal UpgradeVsanObjectsCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        /// <summary>
        /// UpgradeVsanObjects returns an array of HostVsanInternalSystemVsanObjectOperationResult.
        /// </summary>
        public HostVsanInternalSystemVsanObjectOperationResult[] Result
        {
            get
            {
                this.RaiseExceptionIfNecessary();
                return ((HostVsanInternalSystemVsanObjectOperationResult[])(this.results[0]));
            }
        }
    }

    public delegate void QueryVsanObjectUuidsByFilterCompletedEventHandler(object sender, QueryVsanObjectUuidsByFilterCompletedEventArgs e);

    public partial class QueryVsanObjectUuidsByFilterCompletedEventArgs : AsyncCompletedEventArgs
    {
        private object[] results;

        internal QueryVsanObjectUuidsByFilterCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        /// <summary>
        /// QueryVsanObjectUuidsByFilter returns a string array, read the same way as
        /// AbdicateDomOwnership's.
        /// </summary>
        public string[] Result
        {
            get
            {
                this.RaiseExceptionIfNecessary();
                return ((string[])(this.results[0]));
            }
        }
    }

    public delegate void QueryDisksForVsanCompletedEventHandler(object sender, QueryDisksForVsanCompletedEventArgs e);

    public partial class QueryDisksForVsanCompletedEventArgs : AsyncCompletedEventArgs
    {
        private object[] results;

        internal QueryDisksForVsanCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        /// <summary>
        /// QueryDisksForVsan returns an array of VsanHostDiskResult.
        /// </summary>
        public VsanHostDiskResult[] Result
        {
            get
            {
                this.RaiseExceptionIfNecessary();
                return ((VsanHostDiskResult[])(this.results[0]));
            }
        }
    }

    /// <summary>
    /// AddDisks_Task, InitializeDisks_Task, RemoveDisk_Task, RemoveDiskMapping_Task,
    /// UnmountDiskMapping_Task and UpdateVsan_Task all complete with a task reference in Result.
    /// </summary>
    public delegate void AddDisks_TaskCompletedEventHandler(object sender, AddDisks_TaskCompletedEventArgs e);

    public partial class AddDisks_TaskCompletedEventArgs : AsyncCompletedEventArgs
    {
        private object[] results;

        internal AddDisks_TaskCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        public ManagedObjectReference Result
        {
            get
            {
                this.RaiseExceptionIfNecessary();
                return ((ManagedObjectReference)(this.results[0]));
            }
        }
    }

    public delegate void InitializeDisks_TaskCompletedEventHandler(object sender, InitializeDisks_TaskCompletedEventArgs e);

    public partial class InitializeDisks_TaskCompletedEventArgs : AsyncCompletedEventArgs
    {
        private object[] results;

        internal InitializeDisks_TaskCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        public ManagedObjectReference Result
        {
            get
            {
                // Reading Result repeats the exception check every time, so code that keeps the
                // event arguments must not read Result again expecting a different outcome.
                this.RaiseExceptionIfNecessary();
                return ((ManagedObjectReference)(this.results[0]));
            }
        }
    }

    public delegate void RemoveDisk_TaskCompletedEventHandler(object sender, RemoveDisk_TaskCompletedEventArgs e);

    public partial class RemoveDisk_TaskCompletedEventArgs : AsyncCompletedEventArgs
    {
        private object[] results;

        internal RemoveDisk_TaskCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        public ManagedObjectReference Result
        {
            get
            {
                this.RaiseExceptionIfNecessary();
                return ((ManagedObjectReference)(this.results[0]));
            }
        }
    }

    public delegate void RemoveDiskMapping_TaskCompletedEventHandler(object sender, RemoveDiskMapping_TaskCompletedEventArgs e);

    public partial class RemoveDiskMapping_TaskCompletedEventArgs : AsyncCompletedEventArgs
    {
        private object[] results;

        internal RemoveDiskMapping_TaskCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        public ManagedObjectReference Result
        {
            get
            {
                this.RaiseExceptionIfNecessary();
                return ((ManagedObjectReference)(this.results[0]));
            }
        }
    }

    public delegate void UnmountDiskMapping_TaskCompletedEventHandler(object sender, UnmountDiskMapping_TaskCompletedEventArgs e);

    public partial class UnmountDiskMapping_TaskCompletedEventArgs : AsyncCompletedEventArgs
    {
        private object[] results;

        internal UnmountDiskMapping_TaskCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        public ManagedObjectReference Result
        {
            get
            {
                this.RaiseExceptionIfNecessary();
                return ((ManagedObjectReference)(this.results[0]));
            }
        }
    }

    public delegate void UpdateVsan_TaskCompletedEventHandler(object sender, UpdateVsan_TaskCompletedEventArgs e);

    public partial class UpdateVsan_TaskCompletedEventArgs : AsyncCompletedEventArgs
    {
        private object[] results;

        internal UpdateVsan_TaskCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        public ManagedObjectReference Result
        {
            get
            {
                this.RaiseExceptionIfNecessary();
                return ((ManagedObjectReference)(this.results[0]));
            }
        }
    }

    public delegate void QueryHostStatusCompletedEventHandler(object sender, QueryHostStatusCompletedEventArgs e);

    public partial class QueryHostStatusCompletedEventArgs : AsyncCompletedEventArgs
    {
        private object[] results;

        internal QueryHostStatusCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        /// <summary>
        /// QueryHostStatus returns one VsanHostClusterStatus object directly.
        /// </summary>
        public VsanHostClusterStatus Result
        {
            get
            {
                this.RaiseExceptionIfNecessary();
                return ((VsanHostClusterStatus)(this.results[0]));
            }
        }
    }

    /// <summary>
    /// EvacuateVsanNode_Task and RecommissionVsanNode_Task form a pair, each with a task reference
    /// as its Result.
    /// </summary>
    public delegate void EvacuateVsanNode_TaskCompletedEventHandler(object sender, EvacuateVsanNode_TaskCompletedEventArgs e);

    public partial class EvacuateVsanNode_TaskCompletedEventArgs : AsyncCompletedEventArgs
    {
        private object[] results;

        internal EvacuateVsanNode_TaskCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        public ManagedObjectReference Result
        {
            get
            {
                this.RaiseExceptionIfNecessary();
                return ((ManagedObjectReference)(this.results[0]));
            }
        }
    }

    public delegate void RecommissionVsanNode_TaskCompletedEventHandler(object sender, RecommissionVsanNode_TaskCompletedEventArgs e);

    public partial class RecommissionVsanNode_TaskCompletedEventArgs : AsyncCompletedEventArgs
    {
        private object[] results;

        internal RecommissionVsanNode_TaskCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        public ManagedObjectReference Result
        {
            get
            {
                this.RaiseExceptionIfNecessary();
                return ((ManagedObjectReference)(this.results[0]));
            }
        }
    }

    public delegate void QueryOptionsCompletedEventHandler(object sender, QueryOptionsCompletedEventArgs e);

    public partial class QueryOptionsCompletedEventArgs : AsyncCompletedEventArgs
    {
        private object[] results;

        internal QueryOptionsCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        /// <summary>
        /// QueryOptions returns an array of OptionValue; UpdateOptions, which follows, completes
        /// without a result.
        /// </summary>
        public OptionValue[] Result
        {
            get
            {
                this.RaiseExceptionIfNecessary();
                return ((OptionValue[])(this.results[0]));
            }
        }
    }

    public delegate void UpdateOptionsCompletedEventHandler(object sender, AsyncCompletedEventArgs e);

    /// <summary>
    /// CheckCompliance_Task returns a task reference.
    /// </summary>
    public delegate void CheckCompliance_TaskCompletedEventHandler(object sender, CheckCompliance_TaskCompletedEventArgs e);

    public partial class CheckCompliance_TaskCompletedEventArgs : AsyncCompletedEventArgs
    {
        private object[] results;

        internal CheckCompliance_TaskCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        public ManagedObjectReference Result
        {
            get
            {
                this.RaiseExceptionIfNecessary();
                return ((ManagedObjectReference)(this.results[0]));
            }
        }
    }

    public delegate void QueryComplianceStatusCompletedEventHandler(object sender, QueryComplianceStatusCompletedEventArgs e);

    public partial class QueryComplianceStatusCompletedEventArgs : AsyncCompletedEventArgs
    {
        private object[] results;

        internal QueryComplianceStatusCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        /// <summary>
        /// QueryComplianceStatus returns the ComplianceResult array directly, with no task.
        /// </summary>
        public ComplianceResult[] Result
        {
            get
            {
                this.RaiseExceptionIfNecessary();
                return ((ComplianceResult[])(this.results[0]));
            }
        }
    }

    /// <summary>
    /// ClearComplianceStatus completes without a result.
    /// </summary>
    public delegate void ClearComplianceStatusCompletedEventHandler(object sender, AsyncCompletedEventArgs e);

    public delegate void QueryExpressionMetadataCompletedEventHandler(object sender, QueryExpressionMetadataCompletedEventArgs e);

    public partial class QueryExpressionMetadataCompletedEventArgs : AsyncCompletedEventArgs
    {
        private object[] results;

        internal QueryExpressionMetadataCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        /// <summary>
        /// QueryExpressionMetadata returns an array of ProfileExpressionMetadata, read only after
        /// the exception check.
        /// </summary>
        public ProfileExpressionMetadata[] Result
        {
            get
            {
                this.RaiseExceptionIfNecessary();
                return ((ProfileExpressionMetadata[])(this.results[0]));
            }
        }
    }

}
