/*
 * XML-serializable base types of the vim25 namespace: the dynamic data root with its dynamic
 * properties, managed object references, faults, cluster actions and host power operations. The
 * XmlInclude attributes tell XmlSerializer which derived types it may meet where a base type is
 * declared. This lets those types be read and written through DynamicData or MethodFault members.
 */
namespace VimApi50
{
    using System;
    using System.ComponentModel;
    using System.Xml.Serialization;

    // Base types of the vim25 data objects and faults, in the shape the generated client gives them.

    [XmlInclude(typeof(AboutInfo))]
    [XmlInclude(typeof(ClusterAction))]
    [XmlInclude(typeof(DatastoreSummary))]
    [XmlInclude(typeof(Description))]
    [XmlInclude(typeof(Extension))]
    [XmlInclude(typeof(ExtensionClientInfo))]
    [XmlInclude(typeof(ExtensionServerInfo))]
    [XmlInclude(typeof(FaultToleranceConfigInfo))]
    [XmlInclude(typeof(HostHostBusAdapter))]
    [XmlInclude(typeof(HostNumericSensorInfo))]
    [XmlInclude(typeof(HostVirtualSwitch))]
    [XmlInclude(typeof(LocalizedMethodFault))]
    [XmlInclude(typeof(MethodFault))]
    [XmlInclude(typeof(MissingProperty))]
    [XmlInclude(typeof(ObjectContent))]
    [XmlInclude(typeof(ObjectSpec))]
    [XmlInclude(typeof(PhysicalNic))]
    [XmlInclude(typeof(PropertyFilterSpec))]
    [XmlInclude(typeof(PropertySpec))]
    [XmlInclude(typeof(SelectionSpec))]
    [XmlInclude(typeof(ServiceContent))]
    [XmlInclude(typeof(UserSession))]
    [XmlInclude(typeof(VirtualDevice))]
    [XmlInclude(typeof(VirtualHardware))]
    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class DynamicData
    {
        public string dynamicType { get; set; }

        [XmlElement("dynamicProperty")]
        public DynamicProperty[] dynamicProperty { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class DynamicProperty
    {
        public string name { get; set; }

        /// <summary>
        /// The value is typed as object, so the serializer writes an xsi:type and can read back
        /// only values of types it knows.
        /// </summary>
        public object val { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class ManagedObjectReference
    {
        /// <summary>
        /// The type goes in an attribute and the identifier goes in the element's text, for example
        /// an id like host-10.
        /// </summary>
        [XmlAttribute]
        public string type { get; set; }

        [XmlText]
        public string Value { get; set; }
    }

    [XmlInclude(typeof(RuntimeFault))]
    [XmlInclude(typeof(VimFault))]
    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class MethodFault : DynamicData
    {
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class VimFault : MethodFault
    {
    }

    [XmlInclude(typeof(ClusterHostPowerAction))]
    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class ClusterAction : DynamicData
    {
        public string type { get; set; }

        public ManagedObjectReference target { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public enum HostPowerOperationType
    {
        /// <summary>
        /// The names are lowercase because XmlSerializer writes an enum member's name as its XML
        /// value.
        /// </summary>
        powerOn,
        powerOff,
    }
}
