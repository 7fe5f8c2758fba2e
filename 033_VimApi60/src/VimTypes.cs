namespace VimApi60
{
    using System;
    using System.Xml.Serialization;

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class ComplianceResult : DynamicData
    {
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class DatastoreOption : DynamicData
    {
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class Description : DynamicData
    {
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class ElementDescription : Description
    {
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class GuestOsDescriptor : DynamicData
    {
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostDevice : DynamicData
    {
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
    public partial class HostNasVolumeUserInfo : DynamicData
    {
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostPathSelectionPolicyOption : DynamicData
    {
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostScsiDisk : ScsiLun
    {
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostStorageArrayTypePolicyOption : DynamicData
    {
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostVffsVolume : DynamicData
    {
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
    public partial class OptionDef : ElementDescription
    {
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class OptionValue : DynamicData
    {
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class ProfileExpressionMetadata : DynamicData
    {
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class ScsiLun : HostDevice
    {
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class VirtualDevice : DynamicData
    {
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class VirtualDiskVFlashCacheConfigInfo : DynamicData
    {
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class VirtualHardwareOption : DynamicData
    {
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class VirtualMachineCapability : DynamicData
    {
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class VirtualNicManagerNetConfig : DynamicData
    {
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class VsanHostClusterStatus : DynamicData
    {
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
