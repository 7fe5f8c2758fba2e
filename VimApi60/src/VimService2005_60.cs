/*
 * Declares, on the SOAP client proxy class VimService (derived from SoapHttpClientProtocol), one
 * public completion event per remote operation, covering storage, flash, NFS user, virtual NIC,
 * VSAN and compliance calls. The declarations hold no logic: each event pairs an operation name
 * with its own CompletedEventHandler delegate type, so each subscriber's handler must match that
 * delegate's signature. Callers subscribe with += before starting an operation whose outcome they
 * want reported, and unsubscribe with -= when done.
 */
namespace VimApi60  {
    using System.Xml.Serialization;
    using System.Web.Services.Protocols;
    using System.Web.Services;
    
    
    public partial class VimService : System.Web.Services.Protocols.SoapHttpClientProtocol {
        /// <summary>
        /// Each declaration is a field-like event. Outside this class, code can only add or remove
        /// handlers; only code inside VimService can invoke it or read its delegate. While no
        /// handler is attached, the backing delegate is null.
        /// </summary>
        public event QueryPathSelectionPolicyOptionsCompletedEventHandler QueryPathSelectionPolicyOptionsCompleted;

        public event QueryStorageArrayTypePolicyOptionsCompletedEventHandler QueryStorageArrayTypePolicyOptionsCompleted;

        /// <summary>
        /// Events are multicast: attaching two handlers to the same event means both run, in the
        /// order they were added, each time the event is raised.
        /// </summary>
        public event UpdateScsiLunDisplayNameCompletedEventHandler UpdateScsiLunDisplayNameCompleted;

        public event DetachScsiLunCompletedEventHandler DetachScsiLunCompleted;

        /// <summary>
        /// The names with and without Ex_Task, such as DetachScsiLun and DetachScsiLunEx_Task, are
        /// separate events with separate delegate types. A handler attached to one is never called
        /// for the other.
        /// </summary>
        public event DetachScsiLunEx_TaskCompletedEventHandler DetachScsiLunEx_TaskCompleted;

        public event DeleteScsiLunStateCompletedEventHandler DeleteScsiLunStateCompleted;

        public event AttachScsiLunCompletedEventHandler AttachScsiLunCompleted;

        public event AttachScsiLunEx_TaskCompletedEventHandler AttachScsiLunEx_TaskCompleted;

        /// <summary>
        /// An attached handler holds a reference to its target object, so that object stays
        /// reachable as long as this VimService instance does, unless the handler is removed with
        /// -=.
        /// </summary>
        public event RefreshStorageSystemCompletedEventHandler RefreshStorageSystemCompleted;

        public event DiscoverFcoeHbasCompletedEventHandler DiscoverFcoeHbasCompleted;

        public event MarkForRemovalCompletedEventHandler MarkForRemovalCompleted;

        /// <summary>
        /// The VFFS events form one group of declarations, but each still stands alone. Removing a
        /// handler that was never added is a no-op and does not throw.
        /// </summary>
        public event FormatVffsCompletedEventHandler FormatVffsCompleted;

        public event ExtendVffsCompletedEventHandler ExtendVffsCompleted;

        public event DestroyVffsCompletedEventHandler DestroyVffsCompleted;

        public event MountVffsVolumeCompletedEventHandler MountVffsVolumeCompleted;

        public event UnmountVffsVolumeCompletedEventHandler UnmountVffsVolumeCompleted;

        public event DeleteVffsVolumeStateCompletedEventHandler DeleteVffsVolumeStateCompleted;

        public event RescanVffsCompletedEventHandler RescanVffsCompleted;

        public event QueryAvailableSsdsCompletedEventHandler QueryAvailableSsdsCompleted;

        /// <summary>
        /// SetNFSUser, ChangeNFSUserPassword, QueryNFSUser and ClearNFSUser each get their own
        /// event, so a handler for one does not receive another's completion.
        /// </summary>
        public event SetNFSUserCompletedEventHandler SetNFSUserCompleted;

        public event ChangeNFSUserPasswordCompletedEventHandler ChangeNFSUserPasswordCompleted;

        public event QueryNFSUserCompletedEventHandler QueryNFSUserCompleted;

        public event ClearNFSUserCompletedEventHandler ClearNFSUserCompleted;

        /// <summary>
        /// Names ending in _Task are used exactly as declared. Their delegate types carry the same
        /// suffix, which keeps names distinct from similarly named operations.
        /// </summary>
        public event TurnDiskLocatorLedOn_TaskCompletedEventHandler TurnDiskLocatorLedOn_TaskCompleted;

        public event TurnDiskLocatorLedOff_TaskCompletedEventHandler TurnDiskLocatorLedOff_TaskCompleted;

        public event MarkAsSsd_TaskCompletedEventHandler MarkAsSsd_TaskCompleted;

        public event MarkAsNonSsd_TaskCompletedEventHandler MarkAsNonSsd_TaskCompleted;

        public event MarkAsLocal_TaskCompletedEventHandler MarkAsLocal_TaskCompleted;

        public event MarkAsNonLocal_TaskCompletedEventHandler MarkAsNonLocal_TaskCompleted;

        public event ConfigureVFlashResourceEx_TaskCompletedEventHandler ConfigureVFlashResourceEx_TaskCompleted;

        public event HostConfigureVFlashResourceCompletedEventHandler HostConfigureVFlashResourceCompleted;

        public event HostRemoveVFlashResourceCompletedEventHandler HostRemoveVFlashResourceCompleted;

        public event HostConfigVFlashCacheCompletedEventHandler HostConfigVFlashCacheCompleted;

        public event HostGetVFlashModuleDefaultConfigCompletedEventHandler HostGetVFlashModuleDefaultConfigCompleted;

        /// <summary>
        /// Adding the same handler instance twice registers it twice, so it runs twice per raise.
        /// One -= then removes only its last registration.
        /// </summary>
        public event UpdateIpConfigCompletedEventHandler UpdateIpConfigCompleted;

        public event SelectVnicCompletedEventHandler SelectVnicCompleted;

        public event DeselectVnicCompletedEventHandler DeselectVnicCompleted;

        public event QueryNetConfigCompletedEventHandler QueryNetConfigCompleted;

        public event SelectVnicForNicTypeCompletedEventHandler SelectVnicForNicTypeCompleted;

        public event DeselectVnicForNicTypeCompletedEventHandler DeselectVnicForNicTypeCompleted;

        /// <summary>
        /// The VSAN query and maintenance events follow the same pattern. Renaming any of them
        /// changes the public surface that subscribers compile against.
        /// </summary>
        public event QueryCmmdsCompletedEventHandler QueryCmmdsCompleted;

        public event QueryPhysicalVsanDisksCompletedEventHandler QueryPhysicalVsanDisksCompleted;

        public event QueryVsanObjectsCompletedEventHandler QueryVsanObjectsCompleted;

        public event QueryObjectsOnPhysicalVsanDiskCompletedEventHandler QueryObjectsOnPhysicalVsanDiskCompleted;

        public event AbdicateDomOwnershipCompletedEventHandler AbdicateDomOwnershipCompleted;

        public event QueryVsanStatisticsCompletedEventHandler QueryVsanStatisticsCompleted;

        public event ReconfigureDomObjectCompletedEventHandler ReconfigureDomObjectCompleted;

        public event QuerySyncingVsanObjectsCompletedEventHandler QuerySyncingVsanObjectsCompleted;

        public event RunVsanPhysicalDiskDiagnosticsCompletedEventHandler RunVsanPhysicalDiskDiagnosticsCompleted;

        public event GetVsanObjExtAttrsCompletedEventHandler GetVsanObjExtAttrsCompleted;

        public event ReconfigurationSatisfiableCompletedEventHandler ReconfigurationSatisfiableCompleted;

        public event CanProvisionObjectsCompletedEventHandler CanProvisionObjectsCompleted;

        public event DeleteVsanObjectsCompletedEventHandler DeleteVsanObjectsCompleted;

        public event UpgradeVsanObjectsCompletedEventHandler UpgradeVsanObjectsCompleted;

        public event QueryVsanObjectUuidsByFilterCompletedEventHandler QueryVsanObjectUuidsByFilterCompleted;

        public event QueryDisksForVsanCompletedEventHandler QueryDisksForVsanCompleted;

        public event AddDisks_TaskCompletedEventHandler AddDisks_TaskCompleted;

        public event InitializeDisks_TaskCompletedEventHandler InitializeDisks_TaskCompleted;

        public event RemoveDisk_TaskCompletedEventHandler RemoveDisk_TaskCompleted;

        public event RemoveDiskMapping_TaskCompletedEventHandler RemoveDiskMapping_TaskCompleted;

        public event UnmountDiskMapping_TaskCompletedEventHandler UnmountDiskMapping_TaskCompleted;

        public event UpdateVsan_TaskCompletedEventHandler UpdateVsan_TaskCompleted;

        public event QueryHostStatusCompletedEventHandler QueryHostStatusCompleted;

        public event EvacuateVsanNode_TaskCompletedEventHandler EvacuateVsanNode_TaskCompleted;

        public event RecommissionVsanNode_TaskCompletedEventHandler RecommissionVsanNode_TaskCompleted;

        /// <summary>
        /// QueryOptions and UpdateOptions are generic names, so subscribers must attach to the
        /// exact event that matches the call they start.
        /// </summary>
        public event QueryOptionsCompletedEventHandler QueryOptionsCompleted;

        public event UpdateOptionsCompletedEventHandler UpdateOptionsCompleted;

        public event CheckCompliance_TaskCompletedEventHandler CheckCompliance_TaskCompleted;

        public event QueryComplianceStatusCompletedEventHandler QueryComplianceStatusCompleted;

        public event ClearComplianceStatusCompletedEventHandler ClearComplianceStatusCompleted;

        /// <summary>
        /// Any new operation needs both a matching delegate type and an event declaration like
        /// these.
        /// </summary>
        public event QueryExpressionMetadataCompletedEventHandler QueryExpressionMetadataCompleted;
    }
}
