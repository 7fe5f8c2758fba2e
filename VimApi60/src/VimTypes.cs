/*
 * Declares the urn:vim25 data objects that System.Xml.Serialization's XmlSerializer maps to and
 * from XML. Every class here declares only auto-properties, so all behavior comes from the
 * serializer attributes. Polymorphic members resolve through XmlInclude chains: an element whose
 * xsi:type names a reachable subtype becomes that subtype, and an unreachable type name makes
 * deserialization throw. A value-type member paired with an XmlIgnore'd Specified bool is written
 * only when the flag is true, and reading the element sets the flag; unpaired value types are
 * always written and fall to their default when absent. Property-collector results nest from
 * UpdateSet through PropertyFilterUpdate and ObjectUpdate down to PropertyChange, and several
 * partial classes also take members from VimTypes.Collector.cs.
 */
namespace VimApi60
{
    using System;
    using System.Xml.Serialization;

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class AboutInfo : DynamicData
    {
        /// <summary>
        /// All seven members are strings, so an absent element reads as null and numeric-looking
        /// text such as version or build is never parsed. Ordinal string comparison does not follow
        /// numeric order; for example, "10" sorts before "9". The same type fills
        /// ServiceContent.about and HostConfigSummary.product.
        /// </summary>
        public string fullName { get; set; }
        public string vendor { get; set; }
        public string version { get; set; }
        public string build { get; set; }
        public string productLineId { get; set; }
        public string apiType { get; set; }
        public string apiVersion { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class ClusterComputeResourceSummary : ComputeResourceSummary
    {
        /// <summary>
        /// This member exists only on the subclass. Code holding a ComputeResourceSummary must
        /// type-test it, and the cast yields null unless the XML carried xsi:type
        /// ClusterComputeResourceSummary, which the XmlInclude on the base allows. As an int with
        /// no Specified flag, an absent element reads as 0, the same as a real zero.
        /// </summary>
        public int numVmotions { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class ClusterConfigInfo : DynamicData
    {
        /// <summary>
        /// Both are plain references with no default object. Either one is null when its element is
        /// missing and must be checked separately before enabled or defaultVmBehavior is read.
        /// </summary>
        public ClusterDasConfigInfo dasConfig { get; set; }
        public ClusterDrsConfigInfo drsConfig { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class ClusterDasConfigInfo : DynamicData
    {
        /// <summary>
        /// Worked case: with no &lt;enabled&gt; element the pair reads enabled=false,
        /// enabledSpecified=false, while &lt;enabled&gt;false&lt;/enabled&gt; reads false, true.
        /// Only the flag tells these apart, and when writing, enabled is emitted only if
        /// enabledSpecified was set to true.
        /// </summary>
        public bool enabled { get; set; }
        [XmlIgnore]
        public bool enabledSpecified { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class ClusterDasFdmHostState : DynamicData
    {
        /// <summary>
        /// State is kept as a free string rather than an enum, so any state text from the server
        /// deserializes without error. By contrast, the enum-typed members in this file make the
        /// whole read throw on a name they do not list.
        /// </summary>
        public string state { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class ClusterDrsConfigInfo : DynamicData
    {
        public bool enabled { get; set; }
        [XmlIgnore]
        public bool enabledSpecified { get; set; }
        /// <summary>
        /// When the element is absent, the enum falls to its first member, manual, with
        /// defaultVmBehaviorSpecified false. So manual alone does not prove the server said manual.
        /// A behavior name outside DrsBehavior throws during deserialization.
        /// </summary>
        public DrsBehavior defaultVmBehavior { get; set; }
        [XmlIgnore]
        public bool defaultVmBehaviorSpecified { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class ComplianceResult : DynamicData
    {
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class ComputeResourceEventArgument : EntityEventArgument
    {
    }

    [XmlInclude(typeof(ClusterComputeResourceSummary))]
    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class ComputeResourceSummary : DynamicData
    {
        /// <summary>
        /// None of the four has a Specified flag, so each reads 0 when absent and is always
        /// written. numCpuCores is a short, and a value above 32767 fails to parse, aborting the
        /// whole response instead of wrapping. totalMemory is a long and holds values past int's
        /// 2147483647 limit.
        /// </summary>
        public int totalCpu { get; set; }
        public long totalMemory { get; set; }
        public short numCpuCores { get; set; }
        public int numHosts { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class CustomFieldDef : DynamicData
    {
        /// <summary>
        /// key is an int with no Specified flag, so a definition missing its key reads as 0 and
        /// looks the same as a real key of 0.
        /// </summary>
        public int key { get; set; }
        public string name { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class CustomFieldStringValue : CustomFieldValue
    {
        /// <summary>
        /// This class is reached through the XmlInclude on CustomFieldValue. An element declared as
        /// that base type but carrying xsi:type CustomFieldStringValue becomes this class, with key
        /// inherited and value read as text.
        /// </summary>
        public string value { get; set; }
    }

    [XmlInclude(typeof(CustomFieldStringValue))]
    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class CustomFieldValue : DynamicData
    {
        public int key { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class DatacenterEventArgument : EntityEventArgument
    {
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class DatastoreEventArgument : EntityEventArgument
    {
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class DatastoreHostMount : DynamicData
    {
        /// <summary>
        /// key holds a ManagedObjectReference rather than a string. mountInfo is null when its
        /// element is absent, so code reading mountInfo.path must check it first.
        /// </summary>
        public ManagedObjectReference key { get; set; }
        public HostMountInfo mountInfo { get; set; }
    }

    [XmlInclude(typeof(LocalDatastoreInfo))]
    [XmlInclude(typeof(NasDatastoreInfo))]
    [XmlInclude(typeof(VmfsDatastoreInfo))]
    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class DatastoreInfo : DynamicData
    {
        /// <summary>
        /// Base of three XmlInclude'd subtypes, each adding one member of its own (path, nas or
        /// vmfs). name and url are the only members all of them share, and reaching the rest needs
        /// a type test.
        /// </summary>
        public string name { get; set; }
        public string url { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class DatastoreOption : DynamicData
    {
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class DatastoreSummary : DynamicData
    {
        /// <summary>
        /// capacity and freeSpace are longs with no Specified flag and read 0 when absent.
        /// uncommitted is paired with uncommittedSpecified: a summary without &lt;uncommitted&gt;
        /// gives 0 and false, while &lt;uncommitted&gt;0&lt;/uncommitted&gt; gives 0 and true.
        /// </summary>
        public ManagedObjectReference datastore { get; set; }
        public string name { get; set; }
        public string url { get; set; }
        public long capacity { get; set; }
        public long freeSpace { get; set; }
        public long uncommitted { get; set; }
        [XmlIgnore]
        public bool uncommittedSpecified { get; set; }
        /// <summary>
        /// accessible has no Specified flag, so its absence reads as false and looks like an
        /// explicit false. multipleHostAccess, just below, carries a flag and can be told apart.
        /// </summary>
        public bool accessible { get; set; }
        public bool multipleHostAccess { get; set; }
        [XmlIgnore]
        public bool multipleHostAccessSpecified { get; set; }
        /// <summary>
        /// type is free text, not an enum, so unlisted values are accepted as they arrive.
        /// </summary>
        public string type { get; set; }
    }

    [XmlInclude(typeof(ElementDescription))]
    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class Description : DynamicData
    {
        /// <summary>
        /// Head of the Description, ElementDescription, OptionDef chain, where each level names the
        /// next with XmlInclude. A member declared as Description, such as
        /// VirtualDevice.deviceInfo, can therefore come back as any of the three. label is the only
        /// member all of them share.
        /// </summary>
        public string label { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class DistributedVirtualSwitchHostMember : DynamicData
    {
        /// <summary>
        /// config is null when absent, so reaching config.host needs a null check at this level
        /// first.
        /// </summary>
        public DistributedVirtualSwitchHostMemberConfigInfo config { get; set; }
    }

    [XmlInclude(typeof(DistributedVirtualSwitchHostMemberPnicBacking))]
    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class DistributedVirtualSwitchHostMemberBacking : DynamicData
    {
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class DistributedVirtualSwitchHostMemberConfigInfo : DynamicData
    {
        public ManagedObjectReference host { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class DistributedVirtualSwitchHostMemberPnicBacking : DistributedVirtualSwitchHostMemberBacking
    {
        /// <summary>
        /// XmlElement on an array makes the items repeat directly under the backing element with no
        /// wrapper. Two &lt;pnicSpec&gt; siblings give an array of length 2, and none leaves the
        /// property null rather than empty.
        /// </summary>
        [XmlElement("pnicSpec")]
        public DistributedVirtualSwitchHostMemberPnicSpec[] pnicSpec { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class DistributedVirtualSwitchHostMemberPnicSpec : DynamicData
    {
        public string pnicDevice { get; set; }
        public string uplinkPortKey { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class DistributedVirtualSwitchPortConnection : DynamicData
    {
        /// <summary>
        /// This type is shared by HostVirtualNicSpec.distributedVirtualPort and
        /// VirtualEthernetCardDistributedVirtualPortBackingInfo.port. A host virtual NIC spec and a
        /// network-card backing therefore carry the same switchUuid and portgroupKey pair as plain
        /// strings, which can be compared directly.
        /// </summary>
        public string switchUuid { get; set; }
        public string portgroupKey { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class DistributedVirtualSwitchProductSpec : DynamicData
    {
        public string vendor { get; set; }
        public string version { get; set; }
    }

    /// <summary>
    /// Enum members serialize by their exact name; for example, partiallyAutomated is written and
    /// read as that text. They take implicit values 0 to 2 in declaration order, so reordering
    /// changes numeric casts and defaults but not the XML. [Serializable] serves runtime
    /// serialization only and does not affect XmlSerializer.
    /// </summary>
    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public enum DrsBehavior
    {
        manual,
        partiallyAutomated,
        fullyAutomated,
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class DVPortgroupConfigInfo : DynamicData
    {
        /// <summary>
        /// defaultPortConfig is declared as DVPortSetting, but its XmlInclude lets it arrive as
        /// VMwareDVSPortSetting. Only that subtype leads on through uplinkTeamingPolicy and
        /// uplinkPortOrder to activeUplinkPort, so the chain needs a type test before it is walked.
        /// </summary>
        public string key { get; set; }
        public DVPortSetting defaultPortConfig { get; set; }
    }

    [XmlInclude(typeof(VMwareDVSPortSetting))]
    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class DVPortSetting : DynamicData
    {
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class DVSCapability : DynamicData
    {
        /// <summary>
        /// featuresSupported is null when absent. Its single bool, vmDirectPathGen2Supported, reads
        /// false both when the server says false and when it omits the element.
        /// </summary>
        public DVSFeatureCapability featuresSupported { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class DVSConfigInfo : DynamicData
    {
        /// <summary>
        /// numPorts has no Specified flag and reads 0 when absent. uplinkPortPolicy is declared as
        /// the empty base DVSUplinkPortPolicy; the uplink names live only on
        /// DVSNameArrayUplinkPortPolicy and need a type test.
        /// </summary>
        public int numPorts { get; set; }
        public DVSUplinkPortPolicy uplinkPortPolicy { get; set; }
        /// <summary>
        /// Each member's config.host names a host by reference, and config may be null. The array
        /// itself is null when the switch sends no &lt;host&gt; elements.
        /// </summary>
        [XmlElement("host")]
        public DistributedVirtualSwitchHostMember[] host { get; set; }
        /// <summary>
        /// networkResourceManagementEnabled is written only when its Specified flag is true, and
        /// reading the element sets the flag. A false with the flag clear means the element was
        /// missing.
        /// </summary>
        public bool networkResourceManagementEnabled { get; set; }
        [XmlIgnore]
        public bool networkResourceManagementEnabledSpecified { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class DvsEventArgument : EntityEventArgument
    {
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class DVSFeatureCapability : DynamicData
    {
        public bool vmDirectPathGen2Supported { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class DVSNameArrayUplinkPortPolicy : DVSUplinkPortPolicy
    {
        /// <summary>
        /// Repeated &lt;uplinkPortName&gt; elements become the array in document order. An empty
        /// list leaves it null.
        /// </summary>
        [XmlElement("uplinkPortName")]
        public string[] uplinkPortName { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class DVSSummary : DynamicData
    {
        /// <summary>
        /// portgroupName holds names only. productInfo may be null, in which case its vendor and
        /// version cannot be read.
        /// </summary>
        [XmlElement("portgroupName")]
        public string[] portgroupName { get; set; }
        public DistributedVirtualSwitchProductSpec productInfo { get; set; }
    }

    [XmlInclude(typeof(DVSNameArrayUplinkPortPolicy))]
    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class DVSUplinkPortPolicy : DynamicData
    {
    }

    [XmlInclude(typeof(OptionDef))]
    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class ElementDescription : Description
    {
        /// <summary>
        /// key adds a string identifier on top of the inherited label. OptionDef inherits both and
        /// declares nothing further.
        /// </summary>
        public string key { get; set; }
    }

    [XmlInclude(typeof(ComputeResourceEventArgument))]
    [XmlInclude(typeof(DatacenterEventArgument))]
    [XmlInclude(typeof(DatastoreEventArgument))]
    [XmlInclude(typeof(DvsEventArgument))]
    [XmlInclude(typeof(HostEventArgument))]
    [XmlInclude(typeof(VmEventArgument))]
    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class EntityEventArgument : EventArgument
    {
        /// <summary>
        /// name is common to all six XmlInclude'd argument types. Of these, only VmEventArgument
        /// declares a member of its own, vm.
        /// </summary>
        public string name { get; set; }
    }

    [XmlInclude(typeof(EventEx))]
    [XmlInclude(typeof(GeneralEvent))]
    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class Event : DynamicData
    {
        /// <summary>
        /// key and createdTime are value types with no Specified flag: a missing key reads 0 and a
        /// missing createdTime reads DateTime.MinValue. The six entity arguments below are each
        /// typed to their concrete class and stay null for an event whose XML omits them.
        /// </summary>
        public int key { get; set; }
        public DateTime createdTime { get; set; }
        public string userName { get; set; }
        public DatacenterEventArgument datacenter { get; set; }
        public ComputeResourceEventArgument computeResource { get; set; }
        public HostEventArgument host { get; set; }
        public VmEventArgument vm { get; set; }
        public DatastoreEventArgument ds { get; set; }
        public DvsEventArgument dvs { get; set; }
        /// <summary>
        /// fullFormattedMessage is plain text and reads null when the event carries none.
        /// </summary>
        public string fullFormattedMessage { get; set; }
    }

    [XmlInclude(typeof(EntityEventArgument))]
    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class EventArgument : DynamicData
    {
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class EventDescriptionEventDetail : DynamicData
    {
        /// <summary>
        /// All three members are free text; category is not an enum, so any category name the
        /// server sends is accepted.
        /// </summary>
        public string key { get; set; }
        public string category { get; set; }
        public string fullFormat { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class EventEx : Event
    {
        /// <summary>
        /// EventEx and ExtendedEvent each declare their own eventTypeId and share no base that
        /// holds it: EventEx derives from Event, and ExtendedEvent from GeneralEvent. Code reading
        /// the id must test for both types separately, and a plain Event or GeneralEvent has none.
        /// </summary>
        public string eventTypeId { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class EventFilterSpec : DynamicData
    {
        /// <summary>
        /// entity is omitted from the request when null, so a spec built without it sends no entity
        /// filter.
        /// </summary>
        public EventFilterSpecByEntity entity { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class EventFilterSpecByEntity : DynamicData
    {
        public ManagedObjectReference entity { get; set; }
        /// <summary>
        /// recursion is an enum with no Specified flag, so it is always written. An
        /// EventFilterSpecByEntity built without setting it sends self, the first member with value
        /// 0, not all.
        /// </summary>
        public EventFilterSpecRecursionOption recursion { get; set; }
    }

    /// <summary>
    /// Names go on the wire exactly as self, children and all. Values 0 to 2 follow declaration
    /// order, which makes self the default for an unset field.
    /// </summary>
    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public enum EventFilterSpecRecursionOption
    {
        self,
        children,
        all,
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class ExtendedEvent : GeneralEvent
    {
        public string eventTypeId { get; set; }
    }

    [XmlInclude(typeof(FaultTolerancePrimaryConfigInfo))]
    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class FaultToleranceConfigInfo : DynamicData
    {
        /// <summary>
        /// role is an int with no Specified flag and reads 0 when absent. A
        /// FaultToleranceConfigInfo arriving with xsi:type FaultTolerancePrimaryConfigInfo becomes
        /// that subclass, the only one here carrying secondaries.
        /// </summary>
        public int role { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class FaultTolerancePrimaryConfigInfo : FaultToleranceConfigInfo
    {
        /// <summary>
        /// secondaries repeats one reference per &lt;secondaries&gt; element and is null when the
        /// element list is empty.
        /// </summary>
        [XmlElement("secondaries")]
        public ManagedObjectReference[] secondaries { get; set; }
    }

    [XmlInclude(typeof(FolderFileInfo))]
    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class FileInfo : DynamicData
    {
        /// <summary>
        /// fileSize is set only when its element is present, which also sets fileSizeSpecified. For
        /// example, an entry without &lt;fileSize&gt; gives fileSize=0 and fileSizeSpecified=false,
        /// so a 0 with the flag clear is a missing size, not an empty file.
        /// </summary>
        public string path { get; set; }
        public long fileSize { get; set; }
        [XmlIgnore]
        public bool fileSizeSpecified { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class FileQueryFlags : DynamicData
    {
        /// <summary>
        /// fileType, fileSize and modification have no Specified flag and are always written, while
        /// fileOwner is written only when fileOwnerSpecified is true. For example, new
        /// FileQueryFlags { fileSize = true } sends fileType=false, fileSize=true,
        /// modification=false and no fileOwner element.
        /// </summary>
        public bool fileType { get; set; }
        public bool fileSize { get; set; }
        public bool modification { get; set; }
        public bool fileOwner { get; set; }
        [XmlIgnore]
        public bool fileOwnerSpecified { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class FolderFileInfo : FileInfo
    {
    }

    [XmlInclude(typeof(ExtendedEvent))]
    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class GeneralEvent : Event
    {
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class GuestDiskInfo : DynamicData
    {
        /// <summary>
        /// capacity and freeSpace each carry a Specified flag. A disk reporting neither reads 0 and
        /// 0 with both flags false.
        /// </summary>
        public string diskPath { get; set; }
        public long capacity { get; set; }
        [XmlIgnore]
        public bool capacitySpecified { get; set; }
        public long freeSpace { get; set; }
        [XmlIgnore]
        public bool freeSpaceSpecified { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class GuestInfo : DynamicData
    {
        /// <summary>
        /// An absent toolsStatus reads as toolsNotInstalled, the enum's first member, with
        /// toolsStatusSpecified false. That value alone therefore does not prove the server
        /// reported tools as missing.
        /// </summary>
        public VirtualMachineToolsStatus toolsStatus { get; set; }
        [XmlIgnore]
        public bool toolsStatusSpecified { get; set; }
        public string guestFamily { get; set; }
        public string hostName { get; set; }
        /// <summary>
        /// ipAddress here is a single string, while each GuestNicInfo in net holds an ipAddress
        /// array. They are separate members, and nothing in these types ties one to the other.
        /// </summary>
        public string ipAddress { get; set; }
        [XmlElement("net")]
        public GuestNicInfo[] net { get; set; }
        [XmlElement("disk")]
        public GuestDiskInfo[] disk { get; set; }
        /// <summary>
        /// guestState is free text, unlike the enum toolsStatus above, so unexpected values do not
        /// fail deserialization.
        /// </summary>
        public string guestState { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class GuestNicInfo : DynamicData
    {
        /// <summary>
        /// Repeated &lt;ipAddress&gt; elements fill the array in order. deviceConfigId has no
        /// Specified flag and reads 0 when absent.
        /// </summary>
        [XmlElement("ipAddress")]
        public string[] ipAddress { get; set; }
        public int deviceConfigId { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class GuestOsDescriptor : DynamicData
    {
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HealthSystemRuntime : DynamicData
    {
        /// <summary>
        /// Both members are nested objects that read null when missing. The sensor list sits under
        /// systemHealthInfo, and the CPU, memory and storage status lists sit under
        /// hardwareStatusInfo.
        /// </summary>
        public HostSystemHealthInfo systemHealthInfo { get; set; }
        public HostHardwareStatusInfo hardwareStatusInfo { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostBIOSInfo : DynamicData
    {
        public string biosVersion { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostBlockHba : HostHostBusAdapter
    {
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostConfigInfo : DynamicData
    {
        /// <summary>
        /// Every reference member here reads null when its element is missing, so walks such as
        /// storageDevice.multipathInfo.lun need a null check at each step. adminDisabled is paired
        /// with adminDisabledSpecified.
        /// </summary>
        public HostHyperThreadScheduleInfo hyperThread { get; set; }
        public HostStorageDeviceInfo storageDevice { get; set; }
        public HostNetworkInfo network { get; set; }
        public HostFirewallInfo firewall { get; set; }
        public HostServiceInfo service { get; set; }
        public HostIpmiInfo ipmi { get; set; }
        public bool adminDisabled { get; set; }
        [XmlIgnore]
        public bool adminDisabledSpecified { get; set; }
        public HostVirtualNicManagerInfo virtualNicManagerInfo { get; set; }
        /// <summary>
        /// vsanHostConfig leads through storageInfo to diskMapping, whose items hold one ssd and an
        /// array of nonSsd disks, all typed HostScsiDisk.
        /// </summary>
        public VsanHostConfigInfo vsanHostConfig { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostConfigManager : DynamicData
    {
        public ManagedObjectReference healthStatusSystem { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostConfigSummary : DynamicData
    {
        /// <summary>
        /// product reuses AboutInfo, the type of ServiceContent.about, so the same string fields
        /// describe a host and the service.
        /// </summary>
        public AboutInfo product { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostDatastoreBrowserSearchResults : DynamicData
    {
        /// <summary>
        /// file is declared FileInfo[], and items tagged xsi:type FolderFileInfo become that
        /// subclass through the XmlInclude on FileInfo. An item whose type name is not reachable
        /// from FileInfo makes deserialization throw.
        /// </summary>
        public string folderPath { get; set; }
        [XmlElement("file")]
        public FileInfo[] file { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostDatastoreBrowserSearchSpec : DynamicData
    {
        /// <summary>
        /// matchPattern repeats as sibling &lt;matchPattern&gt; elements with no wrapper.
        /// sortFoldersFirst is sent only when sortFoldersFirstSpecified is true, so setting
        /// sortFoldersFirst=true alone sends nothing for it.
        /// </summary>
        public FileQueryFlags details { get; set; }
        [XmlElement("matchPattern")]
        public string[] matchPattern { get; set; }
        public bool sortFoldersFirst { get; set; }
        [XmlIgnore]
        public bool sortFoldersFirstSpecified { get; set; }
    }

    [XmlInclude(typeof(ScsiLun))]
    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostDevice : DynamicData
    {
        /// <summary>
        /// HostDevice, ScsiLun and HostScsiDisk form an XmlInclude chain.
        /// HostStorageDeviceInfo.scsiLun, declared ScsiLun[], can therefore hold HostScsiDisk
        /// items, while VsanHostDiskMapping declares HostScsiDisk directly.
        /// </summary>
        public string deviceType { get; set; }
        public string deviceName { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostEventArgument : EntityEventArgument
    {
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostFibreChannelHba : HostHostBusAdapter
    {
        /// <summary>
        /// Both are signed longs read from decimal text. A value whose top bit is set is held as a
        /// negative number, and a decimal value above long.MaxValue fails to parse.
        /// </summary>
        public long portWorldWideName { get; set; }
        public long nodeWorldWideName { get; set; }
    }

    [XmlInclude(typeof(HostNasVolume))]
    [XmlInclude(typeof(HostVmfsVolume))]
    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostFileSystemVolume : DynamicData
    {
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostFirewallInfo : DynamicData
    {
        /// <summary>
        /// ruleset is null when the host reports no &lt;ruleset&gt; elements, so iterating it needs
        /// a null check first.
        /// </summary>
        [XmlElement("ruleset")]
        public HostFirewallRuleset[] ruleset { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostFirewallRule : DynamicData
    {
        /// <summary>
        /// port is always written and read, defaulting to 0. endPort is written only when
        /// endPortSpecified is true; for example, a rule with port=22 and the flag left false sends
        /// no &lt;endPort&gt; at all.
        /// </summary>
        public int port { get; set; }
        public int endPort { get; set; }
        [XmlIgnore]
        public bool endPortSpecified { get; set; }
        /// <summary>
        /// direction has no Specified flag, so it is always written. An unset value goes out as
        /// inbound, the first member.
        /// </summary>
        public HostFirewallRuleDirection direction { get; set; }
        public string protocol { get; set; }
    }

    /// <summary>
    /// inbound and outbound map by name to values 0 and 1, and inbound is what an unset direction
    /// holds.
    /// </summary>
    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public enum HostFirewallRuleDirection
    {
        inbound,
        outbound,
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostFirewallRuleset : DynamicData
    {
        /// <summary>
        /// rule repeats one element per rule and is null when the ruleset lists none. enabled has
        /// no Specified flag and reads false when absent, and allowedHosts may be null.
        /// </summary>
        public string key { get; set; }
        public string label { get; set; }
        [XmlElement("rule")]
        public HostFirewallRule[] rule { get; set; }
        public bool enabled { get; set; }
        public HostFirewallRulesetIpList allowedHosts { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostFirewallRulesetIpList : DynamicData
    {
        /// <summary>
        /// ipAddress and ipNetwork are separate unwrapped lists, and either may be null. allIp has
        /// no Specified flag, so a missing element reads as false.
        /// </summary>
        [XmlElement("ipAddress")]
        public string[] ipAddress { get; set; }
        [XmlElement("ipNetwork")]
        public HostFirewallRulesetIpNetwork[] ipNetwork { get; set; }
        public bool allIp { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostFirewallRulesetIpNetwork : DynamicData
    {
        /// <summary>
        /// prefixLength is a plain int with no range check here, and a missing element reads 0.
        /// </summary>
        public string network { get; set; }
        public int prefixLength { get; set; }
    }

    [XmlInclude(typeof(HostStorageElementInfo))]
    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostHardwareElementInfo : DynamicData
    {
        /// <summary>
        /// status is an ElementDescription, so its label and key come from that type.
        /// HostStorageElementInfo declares nothing of its own and differs from this class only by
        /// type.
        /// </summary>
        public string name { get; set; }
        public ElementDescription status { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostHardwareStatusInfo : DynamicData
    {
        /// <summary>
        /// These are three unwrapped lists, each null when its elements are absent.
        /// storageStatusInfo is typed to the HostStorageElementInfo subclass, while the other two
        /// use the base HostHardwareElementInfo.
        /// </summary>
        [XmlElement("memoryStatusInfo")]
        public HostHardwareElementInfo[] memoryStatusInfo { get; set; }
        [XmlElement("cpuStatusInfo")]
        public HostHardwareElementInfo[] cpuStatusInfo { get; set; }
        [XmlElement("storageStatusInfo")]
        public HostStorageElementInfo[] storageStatusInfo { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostHardwareSummary : DynamicData
    {
        /// <summary>
        /// vendor, model and uuid are strings. The numeric members below have no Specified flags
        /// and read 0 when absent; the three CPU counts are shorts (largest 32767) and memorySize
        /// is a long.
        /// </summary>
        public string vendor { get; set; }
        public string model { get; set; }
        public string uuid { get; set; }
        /// <summary>
        /// Each item pairs an identifierValue string with an ElementDescription for its type, and
        /// the array is null when none are reported.
        /// </summary>
        [XmlElement("otherIdentifyingInfo")]
        public HostSystemIdentificationInfo[] otherIdentifyingInfo { get; set; }
        public long memorySize { get; set; }
        public string cpuModel { get; set; }
        public int cpuMhz { get; set; }
        public short numCpuPkgs { get; set; }
        public short numCpuCores { get; set; }
        public short numCpuThreads { get; set; }
        public int numNics { get; set; }
        public int numHBAs { get; set; }
    }

    [XmlInclude(typeof(HostBlockHba))]
    [XmlInclude(typeof(HostFibreChannelHba))]
    [XmlInclude(typeof(HostInternetScsiHba))]
    [XmlInclude(typeof(HostParallelScsiHba))]
    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostHostBusAdapter : DynamicData
    {
        /// <summary>
        /// Base of four XmlInclude'd adapter types. Only HostFibreChannelHba and
        /// HostInternetScsiHba add members, so the other two differ from each other only by runtime
        /// type.
        /// </summary>
        public string device { get; set; }
        public string model { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostHyperThreadScheduleInfo : DynamicData
    {
        /// <summary>
        /// active has no Specified flag and reads false when hyperThread is present but this
        /// element is not.
        /// </summary>
        public bool active { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostInternetScsiHba : HostHostBusAdapter
    {
        public string iScsiName { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostInternetScsiHbaAuthenticationProperties : DynamicData
    {
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostInternetScsiHbaDigestProperties : DynamicData
    {
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostInternetScsiHbaParamValue : OptionValue
    {
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostIpConfig : DynamicData
    {
        public string ipAddress { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostIpmiInfo : DynamicData
    {
        public string bmcIpAddress { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostListSummary : DynamicData
    {
        /// <summary>
        /// All five members may be null. hardware, runtime, config and quickStats each lead into
        /// further nested objects that need their own checks.
        /// </summary>
        public HostHardwareSummary hardware { get; set; }
        public HostRuntimeInfo runtime { get; set; }
        public HostConfigSummary config { get; set; }
        public HostListSummaryQuickStats quickStats { get; set; }
        public string managementServerIp { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostListSummaryQuickStats : DynamicData
    {
        /// <summary>
        /// Each of the three ints is paired with a Specified flag. For example,
        /// overallMemoryUsage=0 with overallMemoryUsageSpecified=false means the element was left
        /// out, not that usage was zero.
        /// </summary>
        public int overallMemoryUsage { get; set; }
        [XmlIgnore]
        public bool overallMemoryUsageSpecified { get; set; }
        public int distributedCpuFairness { get; set; }
        [XmlIgnore]
        public bool distributedCpuFairnessSpecified { get; set; }
        public int distributedMemoryFairness { get; set; }
        [XmlIgnore]
        public bool distributedMemoryFairnessSpecified { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostMountInfo : DynamicData
    {
        public string path { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostMultipathInfo : DynamicData
    {
        /// <summary>
        /// Reaching a path takes a three-level walk, from lun to each unit's path array to
        /// HostMultipathInfoPath, and either array can be null.
        /// </summary>
        [XmlElement("lun")]
        public HostMultipathInfoLogicalUnit[] lun { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostMultipathInfoLogicalUnit : DynamicData
    {
        [XmlElement("path")]
        public HostMultipathInfoPath[] path { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostMultipathInfoPath : DynamicData
    {
        /// <summary>
        /// All four members are strings, so state holds whatever text arrives, and lun and adapter
        /// are names rather than references.
        /// </summary>
        public string name { get; set; }
        public string state { get; set; }
        public string lun { get; set; }
        public string adapter { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostNasVolume : HostFileSystemVolume
    {
        /// <summary>
        /// remoteHost and remotePath are strings read as sent, null when absent.
        /// </summary>
        public string remoteHost { get; set; }
        public string remotePath { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostNasVolumeUserInfo : DynamicData
    {
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostNetworkInfo : DynamicData
    {
        /// <summary>
        /// Six unwrapped lists, each null when the host sends none. vnic and consoleVnic share the
        /// HostVirtualNic type and differ only by element name.
        /// </summary>
        [XmlElement("vswitch")]
        public HostVirtualSwitch[] vswitch { get; set; }
        [XmlElement("proxySwitch")]
        public HostProxySwitch[] proxySwitch { get; set; }
        [XmlElement("portgroup")]
        public HostPortGroup[] portgroup { get; set; }
        [XmlElement("pnic")]
        public PhysicalNic[] pnic { get; set; }
        [XmlElement("vnic")]
        public HostVirtualNic[] vnic { get; set; }
        [XmlElement("consoleVnic")]
        public HostVirtualNic[] consoleVnic { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostNetworkPolicy : DynamicData
    {
        /// <summary>
        /// nicTeaming, nicOrder and activeNic form a chain from the policy down to the list of NIC
        /// names, and each step can be null.
        /// </summary>
        public HostNicTeamingPolicy nicTeaming { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostNicOrderPolicy : DynamicData
    {
        [XmlElement("activeNic")]
        public string[] activeNic { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostNicTeamingPolicy : DynamicData
    {
        public HostNicOrderPolicy nicOrder { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostNumericSensorInfo : DynamicData
    {
        /// <summary>
        /// currentReading is a long and unitModifier an int, both without Specified flags, so a
        /// sensor missing either reads 0. baseUnits, rateUnits and sensorType are free text, and
        /// healthState is an ElementDescription.
        /// </summary>
        public string name { get; set; }
        public ElementDescription healthState { get; set; }
        public long currentReading { get; set; }
        public int unitModifier { get; set; }
        public string baseUnits { get; set; }
        public string rateUnits { get; set; }
        public string sensorType { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostParallelScsiHba : HostHostBusAdapter
    {
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostPathSelectionPolicyOption : DynamicData
    {
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostPciDevice : DynamicData
    {
        /// <summary>
        /// id, vendorName and deviceName are all strings and read null when absent.
        /// </summary>
        public string id { get; set; }
        public string vendorName { get; set; }
        public string deviceName { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostPlugStoreTopology : DynamicData
    {
        /// <summary>
        /// adapter, path and device each repeat unwrapped and are null when empty. The &lt;path&gt;
        /// element name also appears under adapter and device, where the enclosing class maps it to
        /// string[] instead of HostPlugStoreTopologyPath[].
        /// </summary>
        [XmlElement("adapter")]
        public HostPlugStoreTopologyAdapter[] adapter { get; set; }
        [XmlElement("path")]
        public HostPlugStoreTopologyPath[] path { get; set; }
        [XmlElement("device")]
        public HostPlugStoreTopologyDevice[] device { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostPlugStoreTopologyAdapter : DynamicData
    {
        public string key { get; set; }
        [XmlElement("path")]
        public string[] path { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostPlugStoreTopologyDevice : DynamicData
    {
        public string lun { get; set; }
        [XmlElement("path")]
        public string[] path { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostPlugStoreTopologyPath : DynamicData
    {
        /// <summary>
        /// Each number carries its own Specified flag. For example, a path with only lunNumber
        /// present reads channelNumber=0 and targetNumber=0 with their flags false.
        /// </summary>
        public int channelNumber { get; set; }
        [XmlIgnore]
        public bool channelNumberSpecified { get; set; }
        public int targetNumber { get; set; }
        [XmlIgnore]
        public bool targetNumberSpecified { get; set; }
        public int lunNumber { get; set; }
        [XmlIgnore]
        public bool lunNumberSpecified { get; set; }
        public string key { get; set; }
        public string name { get; set; }
        public string adapter { get; set; }
        public string device { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostPortGroup : DynamicData
    {
        /// <summary>
        /// Both members may be null. The NIC order is reached through
        /// computedPolicy.nicTeaming.nicOrder, while spec gives the group name and vswitchName.
        /// </summary>
        public HostNetworkPolicy computedPolicy { get; set; }
        public HostPortGroupSpec spec { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostPortGroupSpec : DynamicData
    {
        public string name { get; set; }
        public string vswitchName { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostProxySwitch : DynamicData
    {
        /// <summary>
        /// pnic holds names as strings, and uplinkPort holds KeyValue pairs. spec.backing is
        /// declared as the base backing type and arrives as
        /// DistributedVirtualSwitchHostMemberPnicBacking only when xsi:type names it.
        /// </summary>
        [XmlElement("pnic")]
        public string[] pnic { get; set; }
        [XmlElement("uplinkPort")]
        public KeyValue[] uplinkPort { get; set; }
        public string dvsName { get; set; }
        public HostProxySwitchSpec spec { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostProxySwitchSpec : DynamicData
    {
        public DistributedVirtualSwitchHostMemberBacking backing { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostRuntimeInfo : DynamicData
    {
        /// <summary>
        /// connectionState and powerState are enums without Specified flags, so a missing element
        /// reads as the first member: connected and poweredOn respectively. inMaintenanceMode
        /// likewise reads false when absent. bootTime carries bootTimeSpecified and reads
        /// DateTime.MinValue with the flag clear.
        /// </summary>
        public HostSystemConnectionState connectionState { get; set; }
        public HostSystemPowerState powerState { get; set; }
        public bool inMaintenanceMode { get; set; }
        public DateTime bootTime { get; set; }
        [XmlIgnore]
        public bool bootTimeSpecified { get; set; }
        public HealthSystemRuntime healthSystemRuntime { get; set; }
        public ClusterDasFdmHostState dasHostState { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostScsiDisk : ScsiLun
    {
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostScsiDiskPartition : DynamicData
    {
        public string diskName { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostService : DynamicData
    {
        /// <summary>
        /// key and label are strings. running has no Specified flag, so a service entry missing it
        /// reads as false.
        /// </summary>
        public string key { get; set; }
        public string label { get; set; }
        public bool running { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostServiceInfo : DynamicData
    {
        [XmlElement("service")]
        public HostService[] service { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostServiceTicket : DynamicData
    {
        /// <summary>
        /// Both members are strings and read null when absent.
        /// </summary>
        public string host { get; set; }
        public string sessionId { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostStorageArrayTypePolicyOption : DynamicData
    {
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostStorageDeviceInfo : DynamicData
    {
        /// <summary>
        /// hostBusAdapter and scsiLun are polymorphic lists whose items take the subtype named by
        /// xsi:type. multipathInfo and plugStoreTopology are nested objects that may be null.
        /// </summary>
        [XmlElement("hostBusAdapter")]
        public HostHostBusAdapter[] hostBusAdapter { get; set; }
        [XmlElement("scsiLun")]
        public ScsiLun[] scsiLun { get; set; }
        public HostMultipathInfo multipathInfo { get; set; }
        public HostPlugStoreTopology plugStoreTopology { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostStorageElementInfo : HostHardwareElementInfo
    {
    }

    /// <summary>
    /// connected, notResponding and disconnected map by name. connected, with value 0, is also what
    /// a missing connectionState reads as.
    /// </summary>
    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public enum HostSystemConnectionState
    {
        connected,
        notResponding,
        disconnected,
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostSystemHealthInfo : DynamicData
    {
        [XmlElement("numericSensorInfo")]
        public HostNumericSensorInfo[] numericSensorInfo { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostSystemIdentificationInfo : DynamicData
    {
        public string identifierValue { get; set; }
        public ElementDescription identifierType { get; set; }
    }

    /// <summary>
    /// poweredOn is declared first, so it has value 0 and becomes the reading for a missing
    /// powerState; VirtualMachinePowerState differs, with poweredOff first. State text outside
    /// these four names makes deserialization throw.
    /// </summary>
    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public enum HostSystemPowerState
    {
        poweredOn,
        poweredOff,
        standBy,
        unknown,
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostVffsVolume : DynamicData
    {
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostVirtualNic : DynamicData
    {
        /// <summary>
        /// device, key and portgroup are strings. spec may be null, and through it the code reaches
        /// ip.ipAddress and distributedVirtualPort.
        /// </summary>
        public string device { get; set; }
        public string key { get; set; }
        public string portgroup { get; set; }
        public HostVirtualNicSpec spec { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostVirtualNicManagerInfo : DynamicData
    {
        [XmlElement("netConfig")]
        public VirtualNicManagerNetConfig[] netConfig { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostVirtualNicSpec : DynamicData
    {
        public HostIpConfig ip { get; set; }
        public DistributedVirtualSwitchPortConnection distributedVirtualPort { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostVirtualSwitch : DynamicData
    {
        /// <summary>
        /// name is the switch's string name, and pnic holds NIC names as strings. spec may be null,
        /// and its numPorts reads 0 when absent.
        /// </summary>
        public string name { get; set; }
        [XmlElement("pnic")]
        public string[] pnic { get; set; }
        public HostVirtualSwitchSpec spec { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostVirtualSwitchSpec : DynamicData
    {
        public int numPorts { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostVmfsVolume : HostFileSystemVolume
    {
        /// <summary>
        /// version is kept as a string. extent repeats one HostScsiDiskPartition per &lt;extent&gt;
        /// and is null when none are listed.
        /// </summary>
        public string version { get; set; }
        [XmlElement("extent")]
        public HostScsiDiskPartition[] extent { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostVsanInternalSystemDeleteVsanObjectsResult : DynamicData
    {
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostVsanInternalSystemVsanObjectOperationResult : DynamicData
    {
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostVsanInternalSystemVsanPhysicalDiskDiagnosticsResult : DynamicData
    {
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class InvalidLogin : VimFault
    {
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class KeyValue : DynamicData
    {
        /// <summary>
        /// key and value are both strings, so the pair carries only text, and an absent value reads
        /// null.
        /// </summary>
        public string key { get; set; }
        public string value { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class LocalDatastoreInfo : DatastoreInfo
    {
        public string path { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class LocalizedMethodFault : DynamicData
    {
        /// <summary>
        /// Only localizedMessage is mapped, so any further fault detail in the element is skipped
        /// as unknown.
        /// </summary>
        public string localizedMessage { get; set; }
    }

    /// <summary>
    /// gray, green, yellow and red take values 0 to 3 in this order, which makes gray the reading
    /// for an unset member of this type. The XML itself uses the names.
    /// </summary>
    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public enum ManagedEntityStatus
    {
        gray,
        green,
        yellow,
        red,
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class ManagedObjectNotFound : RuntimeFault
    {
        /// <summary>
        /// obj is the only member this subclass adds. The XmlInclude on RuntimeFault lets a fault
        /// declared as RuntimeFault arrive as this class.
        /// </summary>
        public ManagedObjectReference obj { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class NasDatastoreInfo : DatastoreInfo
    {
        public HostNasVolume nas { get; set; }
    }

    [XmlInclude(typeof(NotAuthenticated))]
    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class NoPermission : SecurityError
    {
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class NotAuthenticated : NoPermission
    {
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class ObjectContent : DynamicData
    {
        /// <summary>
        /// propSet repeats unwrapped and is null when the element carries no &lt;propSet&gt;
        /// entries.
        /// </summary>
        public ManagedObjectReference obj { get; set; }
        [XmlElement("propSet")]
        public DynamicProperty[] propSet { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class ObjectSpec : DynamicData
    {
        /// <summary>
        /// skip is sent only when skipSpecified is true. For example, an ObjectSpec with skip=true
        /// but skipSpecified left false sends no &lt;skip&gt; element, so the flag must be set
        /// together with the value.
        /// </summary>
        public ManagedObjectReference obj { get; set; }
        public bool skip { get; set; }
        [XmlIgnore]
        public bool skipSpecified { get; set; }
        /// <summary>
        /// selectSet is declared SelectionSpec[], and TraversalSpec items inside it are written
        /// with xsi:type TraversalSpec because of the XmlInclude on SelectionSpec.
        /// TraversalSpec.selectSet nests the same way, so the specs form a tree of any depth.
        /// </summary>
        [XmlElement("selectSet")]
        public SelectionSpec[] selectSet { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class ObjectUpdate : DynamicData
    {
        /// <summary>
        /// changeSet holds the PropertyChange entries of one object. kind and obj of the same
        /// ObjectUpdate come from its partial declaration in VimTypes.Collector.cs.
        /// </summary>
        [XmlElement("changeSet")]
        public PropertyChange[] changeSet { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class OptionDef : ElementDescription
    {
    }

    [XmlInclude(typeof(HostInternetScsiHbaParamValue))]
    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class OptionValue : DynamicData
    {
        /// <summary>
        /// value is typed object. An element with an xsi:type naming a primitive schema type such
        /// as xsd:string or xsd:int comes back as the matching .NET value. One without xsi:type
        /// comes back as an XmlNode array, so callers must type-test before use.
        /// </summary>
        public string key { get; set; }
        public object value { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class ParaVirtualSCSIController : VirtualSCSIController
    {
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class PerfCounterInfo : DynamicData
    {
        /// <summary>
        /// rollupType is an enum with no Specified flag, so a missing element reads as average, the
        /// first member. nameInfo and groupInfo are ElementDescription objects that may be null.
        /// </summary>
        public int key { get; set; }
        public ElementDescription nameInfo { get; set; }
        public ElementDescription groupInfo { get; set; }
        public PerfSummaryType rollupType { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class PerfEntityMetric : PerfEntityMetricBase
    {
        /// <summary>
        /// sampleInfo and value are both unwrapped lists. value items are declared PerfMetricSeries
        /// and become PerfMetricIntSeries when tagged so; inside that class the same element name
        /// value maps to long instead.
        /// </summary>
        [XmlElement("sampleInfo")]
        public PerfSampleInfo[] sampleInfo { get; set; }
        [XmlElement("value")]
        public PerfMetricSeries[] value { get; set; }
    }

    [XmlInclude(typeof(PerfEntityMetric))]
    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class PerfEntityMetricBase : DynamicData
    {
        /// <summary>
        /// entity is the base member every metric result shares, so it can be read before any type
        /// test on the subclass.
        /// </summary>
        public ManagedObjectReference entity { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class PerfMetricId : DynamicData
    {
        /// <summary>
        /// counterId has no Specified flag and reads 0 when absent. instance is a string and may be
        /// null or empty as sent.
        /// </summary>
        public int counterId { get; set; }
        public string instance { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class PerfMetricIntSeries : PerfMetricSeries
    {
        /// <summary>
        /// Each &lt;value&gt; element becomes one long, and a series with none leaves the array
        /// null.
        /// </summary>
        [XmlElement("value")]
        public long[] value { get; set; }
    }

    [XmlInclude(typeof(PerfMetricIntSeries))]
    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class PerfMetricSeries : DynamicData
    {
        public PerfMetricId id { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class PerfQuerySpec : DynamicData
    {
        /// <summary>
        /// Every optional value type here pairs with a Specified flag that must be set for the
        /// value to be sent. For example, startTime set with startTimeSpecified left false sends no
        /// &lt;startTime&gt;, so the request carries no start bound.
        /// </summary>
        public ManagedObjectReference entity { get; set; }
        public DateTime startTime { get; set; }
        [XmlIgnore]
        public bool startTimeSpecified { get; set; }
        public DateTime endTime { get; set; }
        [XmlIgnore]
        public bool endTimeSpecified { get; set; }
        /// <summary>
        /// maxSample follows the same rule: maxSample=1 without maxSampleSpecified=true is not sent
        /// at all.
        /// </summary>
        public int maxSample { get; set; }
        [XmlIgnore]
        public bool maxSampleSpecified { get; set; }
        /// <summary>
        /// Each PerfMetricId becomes one &lt;metricId&gt; element, and a null array sends none.
        /// </summary>
        [XmlElement("metricId")]
        public PerfMetricId[] metricId { get; set; }
        /// <summary>
        /// intervalId is likewise dropped from the request unless intervalIdSpecified is true.
        /// </summary>
        public int intervalId { get; set; }
        [XmlIgnore]
        public bool intervalIdSpecified { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class PerfSampleInfo : DynamicData
    {
        /// <summary>
        /// timestamp has no Specified flag and reads DateTime.MinValue when absent.
        /// </summary>
        public DateTime timestamp { get; set; }
    }

    /// <summary>
    /// Six names map to values 0 to 5 in this order; average, value 0, is what an unset rollupType
    /// holds.
    /// </summary>
    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public enum PerfSummaryType
    {
        average,
        maximum,
        minimum,
        latest,
        summation,
        none,
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class PhysicalNic : DynamicData
    {
        /// <summary>
        /// key, device, pci and mac are strings. linkSpeed is a nested object that may be null, in
        /// which case speedMb and duplex cannot be read.
        /// </summary>
        public string key { get; set; }
        public string device { get; set; }
        public string pci { get; set; }
        public PhysicalNicLinkInfo linkSpeed { get; set; }
        public string mac { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class PhysicalNicLinkInfo : DynamicData
    {
        /// <summary>
        /// speedMb and duplex have no Specified flags, so they read 0 and false when absent.
        /// </summary>
        public int speedMb { get; set; }
        public bool duplex { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class PodStorageDrsEntry : DynamicData
    {
        /// <summary>
        /// The pod's settings sit two levels down, in storageDrsConfig.podConfig, and either level
        /// may be null.
        /// </summary>
        public StorageDrsConfigInfo storageDrsConfig { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class ProfileExpressionMetadata : DynamicData
    {
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class PropertyChange : DynamicData
    {
        /// <summary>
        /// name is text. op is an enum with no Specified flag, so a change missing &lt;op&gt; reads
        /// as add, the first PropertyChangeOp member.
        /// </summary>
        public string name { get; set; }
        public PropertyChangeOp op { get; set; }
        /// <summary>
        /// val is typed object and follows the same xsi:type rules as OptionValue.value, so it
        /// needs a type test before use.
        /// </summary>
        public object val { get; set; }
    }

    /// <summary>
    /// add, remove, assign and indirectRemove map by exact name to values 0 to 3. Any other op text
    /// makes deserialization throw.
    /// </summary>
    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public enum PropertyChangeOp
    {
        add,
        remove,
        assign,
        indirectRemove,
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class PropertyFilterSpec : DynamicData
    {
        /// <summary>
        /// propSet and objectSet each repeat unwrapped as &lt;propSet&gt; and &lt;objectSet&gt;. A
        /// null array sends no elements of that kind.
        /// </summary>
        [XmlElement("propSet")]
        public PropertySpec[] propSet { get; set; }
        [XmlElement("objectSet")]
        public ObjectSpec[] objectSet { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class PropertyFilterUpdate : DynamicData
    {
        /// <summary>
        /// objectSet is null when a filter update carries no objects. filter, the other member of
        /// this class, is declared in VimTypes.Collector.cs.
        /// </summary>
        [XmlElement("objectSet")]
        public ObjectUpdate[] objectSet { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class PropertySpec : DynamicData
    {
        /// <summary>
        /// all is sent only when allSpecified is true. pathSet repeats one &lt;pathSet&gt; per
        /// string, and a null array sends none.
        /// </summary>
        public string type { get; set; }
        public bool all { get; set; }
        [XmlIgnore]
        public bool allSpecified { get; set; }
        [XmlElement("pathSet")]
        public string[] pathSet { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class ResourceAllocationInfo : DynamicData
    {
        /// <summary>
        /// reservation and limit each pair with a Specified flag, so a missing element reads 0 with
        /// the flag clear, which differs from an explicit 0. shares may be null.
        /// </summary>
        public long reservation { get; set; }
        [XmlIgnore]
        public bool reservationSpecified { get; set; }
        public long limit { get; set; }
        [XmlIgnore]
        public bool limitSpecified { get; set; }
        public SharesInfo shares { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class ResourceConfigSpec : DynamicData
    {
        /// <summary>
        /// Both allocations are the same type, so each has its own reservation, limit and shares,
        /// and either may be null.
        /// </summary>
        public ResourceAllocationInfo cpuAllocation { get; set; }
        public ResourceAllocationInfo memoryAllocation { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class ResourcePoolQuickStats : DynamicData
    {
        /// <summary>
        /// All four quick stats pair with Specified flags. For example, hostMemoryUsage=0 with
        /// hostMemoryUsageSpecified=false means the element was absent.
        /// </summary>
        public long overallCpuUsage { get; set; }
        [XmlIgnore]
        public bool overallCpuUsageSpecified { get; set; }
        public long hostMemoryUsage { get; set; }
        [XmlIgnore]
        public bool hostMemoryUsageSpecified { get; set; }
        public int staticCpuEntitlement { get; set; }
        [XmlIgnore]
        public bool staticCpuEntitlementSpecified { get; set; }
        public int staticMemoryEntitlement { get; set; }
        [XmlIgnore]
        public bool staticMemoryEntitlementSpecified { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class ResourcePoolResourceUsage : DynamicData
    {
        /// <summary>
        /// overallUsage and maxUsage have no Specified flags and read 0 when absent.
        /// </summary>
        public long overallUsage { get; set; }
        public long maxUsage { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class ResourcePoolRuntimeInfo : DynamicData
    {
        /// <summary>
        /// memory and cpu share the ResourcePoolResourceUsage type, and either may be null.
        /// </summary>
        public ResourcePoolResourceUsage memory { get; set; }
        public ResourcePoolResourceUsage cpu { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class ResourcePoolSummary : DynamicData
    {
        public ResourcePoolRuntimeInfo runtime { get; set; }
        public ResourcePoolQuickStats quickStats { get; set; }
    }

    [XmlInclude(typeof(ManagedObjectNotFound))]
    [XmlInclude(typeof(SecurityError))]
    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class RuntimeFault : MethodFault
    {
    }

    [XmlInclude(typeof(HostScsiDisk))]
    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class ScsiLun : HostDevice
    {
        /// <summary>
        /// displayName, uuid and canonicalName are strings added beside the inherited deviceType
        /// and deviceName.
        /// </summary>
        public string displayName { get; set; }
        public string uuid { get; set; }
        public string canonicalName { get; set; }
    }

    [XmlInclude(typeof(NoPermission))]
    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class SecurityError : RuntimeFault
    {
    }

    [XmlInclude(typeof(TraversalSpec))]
    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class SelectionSpec : DynamicData
    {
        /// <summary>
        /// name is the only member of the base spec. Any TraversalSpec data is reached only after a
        /// type test.
        /// </summary>
        public string name { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class ServiceContent : DynamicData
    {
        /// <summary>
        /// rootFolder, propertyCollector, sessionManager and extensionManager are references, and
        /// about is an AboutInfo. The same partial class gains perfManager, eventManager and
        /// customFieldsManager in VimTypes.Collector.cs. Any of them reads null when its element is
        /// missing.
        /// </summary>
        public ManagedObjectReference rootFolder { get; set; }
        public ManagedObjectReference propertyCollector { get; set; }
        public AboutInfo about { get; set; }
        public ManagedObjectReference sessionManager { get; set; }
        public ManagedObjectReference extensionManager { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class SharesInfo : DynamicData
    {
        /// <summary>
        /// shares is an int with no Specified flag. level is an enum that reads low, its first
        /// member, when absent.
        /// </summary>
        public int shares { get; set; }
        public SharesLevel level { get; set; }
    }

    /// <summary>
    /// low, normal, high and custom map by name to values 0 to 3.
    /// </summary>
    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public enum SharesLevel
    {
        low,
        normal,
        high,
        custom,
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class StorageDrsConfigInfo : DynamicData
    {
        public StorageDrsPodConfigInfo podConfig { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class StorageDrsPodConfigInfo : DynamicData
    {
        /// <summary>
        /// defaultVmBehavior is a string here, while ClusterDrsConfigInfo.defaultVmBehavior is the
        /// DrsBehavior enum; this one accepts any text, and that one throws on a name DrsBehavior
        /// lacks. enabled and ioLoadBalanceEnabled have no Specified flags and read false when
        /// absent.
        /// </summary>
        public bool enabled { get; set; }
        public bool ioLoadBalanceEnabled { get; set; }
        public string defaultVmBehavior { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class StorageIOAllocationInfo : DynamicData
    {
        /// <summary>
        /// limit is read and written only together with limitSpecified, so a 0 with the flag clear
        /// means the limit was absent.
        /// </summary>
        public long limit { get; set; }
        [XmlIgnore]
        public bool limitSpecified { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class StorageIORMInfo : DynamicData
    {
        /// <summary>
        /// enabled has no Specified flag and reads false when absent.
        /// </summary>
        public bool enabled { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class StoragePodSummary : DynamicData
    {
        /// <summary>
        /// capacity and freeSpace are longs that read 0 when absent.
        /// </summary>
        public long capacity { get; set; }
        public long freeSpace { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class TaskInfo : DynamicData
    {
        /// <summary>
        /// state reads queued, the first TaskInfoState member, when absent. error is a
        /// LocalizedMethodFault with only localizedMessage mapped.
        /// </summary>
        public TaskInfoState state { get; set; }
        public LocalizedMethodFault error { get; set; }
        /// <summary>
        /// result is typed object and follows the xsi:type rules described on OptionValue.value, so
        /// a reference result must be type-tested before use.
        /// </summary>
        public object result { get; set; }
        /// <summary>
        /// progress is read only with progressSpecified, so a task lacking &lt;progress&gt; reads 0
        /// with the flag clear.
        /// </summary>
        public int progress { get; set; }
        [XmlIgnore]
        public bool progressSpecified { get; set; }
    }

    /// <summary>
    /// queued, running, success and error map by name to values 0 to 3. Any other state text makes
    /// deserialization throw.
    /// </summary>
    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public enum TaskInfoState
    {
        queued,
        running,
        success,
        error,
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class TraversalSpec : SelectionSpec
    {
        /// <summary>
        /// type and path are strings. skip is sent only with skipSpecified, and selectSet nests
        /// further SelectionSpec or TraversalSpec items.
        /// </summary>
        public string type { get; set; }
        public string path { get; set; }
        public bool skip { get; set; }
        [XmlIgnore]
        public bool skipSpecified { get; set; }
        [XmlElement("selectSet")]
        public SelectionSpec[] selectSet { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class UpdateSet : DynamicData
    {
        /// <summary>
        /// version is opaque text. filterSet repeats one PropertyFilterUpdate per &lt;filterSet&gt;
        /// and is null when the set has none.
        /// </summary>
        public string version { get; set; }
        [XmlElement("filterSet")]
        public PropertyFilterUpdate[] filterSet { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class UserSession : DynamicData
    {
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class VAppProductInfo : DynamicData
    {
        /// <summary>
        /// name and version are strings and read null when the product info is partial.
        /// </summary>
        public string name { get; set; }
        public string version { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class VirtualBusLogicController : VirtualSCSIController
    {
    }

    [XmlInclude(typeof(VirtualIDEController))]
    [XmlInclude(typeof(VirtualSATAController))]
    [XmlInclude(typeof(VirtualSCSIController))]
    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class VirtualController : VirtualDevice
    {
        /// <summary>
        /// busNumber has no Specified flag and reads 0 when absent.
        /// </summary>
        public int busNumber { get; set; }
    }

    [XmlInclude(typeof(VirtualController))]
    [XmlInclude(typeof(VirtualDisk))]
    [XmlInclude(typeof(VirtualEthernetCard))]
    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class VirtualDevice : DynamicData
    {
        /// <summary>
        /// key is always written, while controllerKey and unitNumber pair with Specified flags. For
        /// example, a device with controllerKey=1000 but controllerKeySpecified left false sends no
        /// &lt;controllerKey&gt;.
        /// </summary>
        public int key { get; set; }
        public Description deviceInfo { get; set; }
        /// <summary>
        /// backing is declared as the empty base class. Its three XmlInclude'd subtypes, plus the
        /// two more under VirtualDeviceFileBackingInfo, carry all backing data, so reading it needs
        /// a type test.
        /// </summary>
        public VirtualDeviceBackingInfo backing { get; set; }
        public int controllerKey { get; set; }
        [XmlIgnore]
        public bool controllerKeySpecified { get; set; }
        public int unitNumber { get; set; }
        [XmlIgnore]
        public bool unitNumberSpecified { get; set; }
    }

    [XmlInclude(typeof(VirtualDeviceDeviceBackingInfo))]
    [XmlInclude(typeof(VirtualDeviceFileBackingInfo))]
    [XmlInclude(typeof(VirtualEthernetCardDistributedVirtualPortBackingInfo))]
    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class VirtualDeviceBackingInfo : DynamicData
    {
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class VirtualDeviceDeviceBackingInfo : VirtualDeviceBackingInfo
    {
        public string deviceName { get; set; }
    }

    [XmlInclude(typeof(VirtualDiskFlatVer2BackingInfo))]
    [XmlInclude(typeof(VirtualDiskRawDiskMappingVer1BackingInfo))]
    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class VirtualDeviceFileBackingInfo : VirtualDeviceBackingInfo
    {
        /// <summary>
        /// datastore is the one member shared by the two disk backings derived from this class.
        /// </summary>
        public ManagedObjectReference datastore { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class VirtualDisk : VirtualDevice
    {
        /// <summary>
        /// capacityInKB is a long with no Specified flag. shares and storageIOAllocation may be
        /// null.
        /// </summary>
        public long capacityInKB { get; set; }
        public SharesInfo shares { get; set; }
        public StorageIOAllocationInfo storageIOAllocation { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class VirtualDiskFlatVer2BackingInfo : VirtualDeviceFileBackingInfo
    {
        public string diskMode { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class VirtualDiskRawDiskMappingVer1BackingInfo : VirtualDeviceFileBackingInfo
    {
        /// <summary>
        /// All four members are strings, so lunUuid, compatibilityMode and diskMode hold whatever
        /// text arrives.
        /// </summary>
        public string lunUuid { get; set; }
        public string deviceName { get; set; }
        public string compatibilityMode { get; set; }
        public string diskMode { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class VirtualDiskVFlashCacheConfigInfo : DynamicData
    {
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class VirtualEthernetCard : VirtualDevice
    {
        /// <summary>
        /// macAddress is the only member the card base declares. Its network backing is reached
        /// through the inherited backing property.
        /// </summary>
        public string macAddress { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class VirtualEthernetCardDistributedVirtualPortBackingInfo : VirtualDeviceBackingInfo
    {
        public DistributedVirtualSwitchPortConnection port { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class VirtualHardware : DynamicData
    {
        /// <summary>
        /// numCPU and memoryMB have no Specified flags and read 0 when absent. numCoresPerSocket
        /// pairs with numCoresPerSocketSpecified.
        /// </summary>
        public int numCPU { get; set; }
        public int numCoresPerSocket { get; set; }
        [XmlIgnore]
        public bool numCoresPerSocketSpecified { get; set; }
        public int memoryMB { get; set; }
        /// <summary>
        /// device is declared VirtualDevice[], and each item becomes the subclass its xsi:type
        /// names through the XmlInclude chain. For example, a ParaVirtualSCSIController is reached
        /// from VirtualDevice through VirtualController and VirtualSCSIController.
        /// </summary>
        [XmlElement("device")]
        public VirtualDevice[] device { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class VirtualHardwareOption : DynamicData
    {
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class VirtualIDEController : VirtualController
    {
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class VirtualLsiLogicController : VirtualSCSIController
    {
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class VirtualLsiLogicSASController : VirtualSCSIController
    {
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class VirtualMachineAffinityInfo : DynamicData
    {
        /// <summary>
        /// affinitySet repeats one int per &lt;affinitySet&gt; element and is null when none are
        /// listed.
        /// </summary>
        [XmlElement("affinitySet")]
        public int[] affinitySet { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class VirtualMachineCapability : DynamicData
    {
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class VirtualMachineCloneSpec : DynamicData
    {
        /// <summary>
        /// template and powerOn have no Specified flags, so both are always written and default to
        /// false. location and config are omitted when null.
        /// </summary>
        public VirtualMachineRelocateSpec location { get; set; }
        public bool template { get; set; }
        public VirtualMachineConfigSpec config { get; set; }
        public bool powerOn { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class VirtualMachineConfigInfo : DynamicData
    {
        /// <summary>
        /// The strings and the template bool read as null and false when absent. Every nested
        /// object below may be null.
        /// </summary>
        public string guestFullName { get; set; }
        public string version { get; set; }
        public bool template { get; set; }
        public VirtualMachineFlagInfo flags { get; set; }
        public VirtualHardware hardware { get; set; }
        public ResourceAllocationInfo cpuAllocation { get; set; }
        public ResourceAllocationInfo memoryAllocation { get; set; }
        public VirtualMachineAffinityInfo cpuAffinity { get; set; }
        /// <summary>
        /// extraConfig repeats OptionValue items whose value is typed object. ftInfo can arrive as
        /// FaultTolerancePrimaryConfigInfo.
        /// </summary>
        [XmlElement("extraConfig")]
        public OptionValue[] extraConfig { get; set; }
        public FaultToleranceConfigInfo ftInfo { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class VirtualMachineConfigSpec : DynamicData
    {
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class VirtualMachineConfigSummary : DynamicData
    {
        /// <summary>
        /// memorySizeMB and memoryReservation pair with Specified flags. annotation and product
        /// read null when absent.
        /// </summary>
        public int memorySizeMB { get; set; }
        [XmlIgnore]
        public bool memorySizeMBSpecified { get; set; }
        public int memoryReservation { get; set; }
        [XmlIgnore]
        public bool memoryReservationSpecified { get; set; }
        public string annotation { get; set; }
        public VAppProductInfo product { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class VirtualMachineFileLayoutEx : DynamicData
    {
        /// <summary>
        /// file, disk and snapshot are unwrapped lists, each null when empty.
        /// </summary>
        [XmlElement("file")]
        public VirtualMachineFileLayoutExFileInfo[] file { get; set; }
        [XmlElement("disk")]
        public VirtualMachineFileLayoutExDiskLayout[] disk { get; set; }
        [XmlElement("snapshot")]
        public VirtualMachineFileLayoutExSnapshotLayout[] snapshot { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class VirtualMachineFileLayoutExDiskLayout : DynamicData
    {
        [XmlElement("chain")]
        public VirtualMachineFileLayoutExDiskUnit[] chain { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class VirtualMachineFileLayoutExDiskUnit : DynamicData
    {
        /// <summary>
        /// fileKey holds plain ints. Nothing in these types resolves them against
        /// VirtualMachineFileLayoutExFileInfo.key.
        /// </summary>
        [XmlElement("fileKey")]
        public int[] fileKey { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class VirtualMachineFileLayoutExFileInfo : DynamicData
    {
        /// <summary>
        /// key is an int and size a long, neither with a Specified flag, so both read 0 when
        /// absent.
        /// </summary>
        public int key { get; set; }
        public string name { get; set; }
        public long size { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class VirtualMachineFileLayoutExSnapshotLayout : DynamicData
    {
        /// <summary>
        /// key here is a ManagedObjectReference, and dataKey is an int that reads 0 when absent.
        /// disk reuses VirtualMachineFileLayoutExDiskLayout.
        /// </summary>
        public ManagedObjectReference key { get; set; }
        public int dataKey { get; set; }
        [XmlElement("disk")]
        public VirtualMachineFileLayoutExDiskLayout[] disk { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class VirtualMachineFlagInfo : DynamicData
    {
        public string htSharing { get; set; }
    }

    /// <summary>
    /// poweredOff is declared first, so an absent VM powerState reads as poweredOff, the reverse of
    /// HostSystemPowerState.
    /// </summary>
    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public enum VirtualMachinePowerState
    {
        poweredOff,
        poweredOn,
        suspended,
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class VirtualMachineQuickStats : DynamicData
    {
        /// <summary>
        /// consumedOverheadMemory is meaningful only when consumedOverheadMemorySpecified is true.
        /// Otherwise the 0 it holds is a default.
        /// </summary>
        public int consumedOverheadMemory { get; set; }
        [XmlIgnore]
        public bool consumedOverheadMemorySpecified { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class VirtualMachineRelocateSpec : DynamicData
    {
        /// <summary>
        /// pool is omitted from a relocate spec when null.
        /// </summary>
        public ManagedObjectReference pool { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class VirtualMachineRuntimeInfo : DynamicData
    {
        /// <summary>
        /// powerState has no Specified flag. bootTime pairs with bootTimeSpecified, and
        /// dasVmProtection may be null.
        /// </summary>
        public VirtualMachinePowerState powerState { get; set; }
        public DateTime bootTime { get; set; }
        [XmlIgnore]
        public bool bootTimeSpecified { get; set; }
        public VirtualMachineRuntimeInfoDasProtectionState dasVmProtection { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class VirtualMachineRuntimeInfoDasProtectionState : DynamicData
    {
        public bool dasProtected { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class VirtualMachineSnapshotInfo : DynamicData
    {
        /// <summary>
        /// rootSnapshotList is null for a VM whose snapshot info lists no roots.
        /// </summary>
        [XmlElement("rootSnapshotList")]
        public VirtualMachineSnapshotTree[] rootSnapshotList { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class VirtualMachineSnapshotTree : DynamicData
    {
        /// <summary>
        /// childSnapshotList nests the same type, so the snapshot tree is read recursively to any
        /// depth. createTime is a DateTime without a Specified flag and reads DateTime.MinValue
        /// when absent.
        /// </summary>
        public ManagedObjectReference snapshot { get; set; }
        public ManagedObjectReference vm { get; set; }
        public string name { get; set; }
        public string description { get; set; }
        public DateTime createTime { get; set; }
        [XmlElement("childSnapshotList")]
        public VirtualMachineSnapshotTree[] childSnapshotList { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class VirtualMachineStorageInfo : DynamicData
    {
        /// <summary>
        /// perDatastoreUsage repeats unwrapped. Each entry's committed is a long that reads 0 when
        /// absent.
        /// </summary>
        [XmlElement("perDatastoreUsage")]
        public VirtualMachineUsageOnDatastore[] perDatastoreUsage { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class VirtualMachineStorageSummary : DynamicData
    {
        public long committed { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class VirtualMachineSummary : DynamicData
    {
        /// <summary>
        /// config, storage and quickStats may each be null.
        /// </summary>
        public VirtualMachineConfigSummary config { get; set; }
        public VirtualMachineStorageSummary storage { get; set; }
        public VirtualMachineQuickStats quickStats { get; set; }
    }

    /// <summary>
    /// The four names map to values 0 to 3. toolsNotInstalled, value 0, is what an unread
    /// toolsStatus holds.
    /// </summary>
    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public enum VirtualMachineToolsStatus
    {
        toolsNotInstalled,
        toolsNotRunning,
        toolsOld,
        toolsOk,
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class VirtualMachineUsageOnDatastore : DynamicData
    {
        public ManagedObjectReference datastore { get; set; }
        public long committed { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class VirtualNicManagerNetConfig : DynamicData
    {
        /// <summary>
        /// nicType is free text. candidateVnic holds full HostVirtualNic objects, while
        /// selectedVnic holds strings.
        /// </summary>
        public string nicType { get; set; }
        [XmlElement("candidateVnic")]
        public HostVirtualNic[] candidateVnic { get; set; }
        [XmlElement("selectedVnic")]
        public string[] selectedVnic { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class VirtualSATAController : VirtualController
    {
    }

    [XmlInclude(typeof(ParaVirtualSCSIController))]
    [XmlInclude(typeof(VirtualBusLogicController))]
    [XmlInclude(typeof(VirtualLsiLogicController))]
    [XmlInclude(typeof(VirtualLsiLogicSASController))]
    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class VirtualSCSIController : VirtualController
    {
        /// <summary>
        /// sharedBus has no Specified flag and reads noSharing, the first VirtualSCSISharing
        /// member, when absent.
        /// </summary>
        public VirtualSCSISharing sharedBus { get; set; }
    }

    /// <summary>
    /// noSharing, virtualSharing and physicalSharing map by name to values 0 to 2.
    /// </summary>
    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public enum VirtualSCSISharing
    {
        noSharing,
        virtualSharing,
        physicalSharing,
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class VmEventArgument : EntityEventArgument
    {
        /// <summary>
        /// vm is the only member any event argument type here adds beyond name.
        /// </summary>
        public ManagedObjectReference vm { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class VmfsDatastoreInfo : DatastoreInfo
    {
        /// <summary>
        /// vmfs is null when absent; through it, version and extent describe the volume.
        /// </summary>
        public HostVmfsVolume vmfs { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class VMwareDVSPortSetting : DVPortSetting
    {
        /// <summary>
        /// uplinkTeamingPolicy leads to uplinkPortOrder and activeUplinkPort, and each step may be
        /// null.
        /// </summary>
        public VmwareUplinkPortTeamingPolicy uplinkTeamingPolicy { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class VMwareUplinkPortOrderPolicy : DynamicData
    {
        [XmlElement("activeUplinkPort")]
        public string[] activeUplinkPort { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class VmwareUplinkPortTeamingPolicy : DynamicData
    {
        public VMwareUplinkPortOrderPolicy uplinkPortOrder { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class VsanHostClusterStatus : DynamicData
    {
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class VsanHostConfigInfo : DynamicData
    {
        /// <summary>
        /// storageInfo may be null, and its diskMapping list is null when empty.
        /// </summary>
        public VsanHostConfigInfoStorageInfo storageInfo { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class VsanHostConfigInfoStorageInfo : DynamicData
    {
        [XmlElement("diskMapping")]
        public VsanHostDiskMapping[] diskMapping { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class VsanHostDiskMapping : DynamicData
    {
        /// <summary>
        /// ssd is a single disk, while nonSsd repeats unwrapped and is null when none are listed.
        /// </summary>
        public HostScsiDisk ssd { get; set; }
        [XmlElement("nonSsd")]
        public HostScsiDisk[] nonSsd { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class VsanHostDiskResult : DynamicData
    {
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class VsanPolicySatisfiability : DynamicData
    {
    }
}
