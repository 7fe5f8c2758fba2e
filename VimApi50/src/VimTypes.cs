/*
 * Declares the vim25 data classes that XmlSerializer maps to and from the SOAP bodies of this
 * namespace's client. Every class is placed in the urn:vim25 XML namespace, and all except the
 * three fault classes derive from DynamicData, either directly or through another class here.
 * Element names come from property names unless an XmlElement attribute renames them; arrays
 * marked with XmlElement are written as repeated elements with no wrapper. A bool paired with an
 * XmlIgnore'd ...Specified flag is written only when that flag is true. XmlInclude attributes list
 * the subclasses the serializer must accept in place of a base type, such as the four host bus
 * adapter kinds under HostHostBusAdapter.
 */
namespace VimApi50
{
    using System;
    using System.Xml.Serialization;

    // The vim25 data objects and faults that the EM's VMware plug-in (034) names, with the members it uses.

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class AboutInfo : DynamicData
    {
        /// <summary>
        /// When the response omits the element, the serializer leaves this property null.
        /// </summary>
        public string apiVersion { get; set; }
        public string productLineId { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class DatastoreSummary : DynamicData
    {
        public string name { get; set; }
        /// <summary>
        /// A bool cannot be null, so the serializer uses the companion flag to tell "absent" from
        /// "false".
        /// </summary>
        public bool multipleHostAccess { get; set; }
        /// <summary>
        /// Reading sets this flag to true only when a multipleHostAccess element was present.
        /// Writing sends multipleHostAccess only when the flag is true, so setting the bool without
        /// the flag sends nothing.
        /// </summary>
        [XmlIgnore]
        public bool multipleHostAccessSpecified { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class Description : DynamicData
    {
        /// <summary>
        /// Description appears inside Extension and in both of its info records; label and summary
        /// are plain strings.
        /// </summary>
        public string label { get; set; }
        public string summary { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class Extension : DynamicData
    {
        /// <summary>
        /// Extension is both what FindExtension returns and what RegisterExtension sends, so every
        /// property here is written out on registration.
        /// </summary>
        public Description description { get; set; }
        public string key { get; set; }
        public string company { get; set; }
        public string version { get; set; }
        public string subjectName { get; set; }
        /// <summary>
        /// Each server entry becomes its own server element directly under the extension, with no
        /// wrapping list element; the client array below works the same way.
        /// </summary>
        [XmlElement("server")]
        public ExtensionServerInfo[] server { get; set; }
        [XmlElement("client")]
        public ExtensionClientInfo[] client { get; set; }
        /// <summary>
        /// This DateTime has no Specified companion, so it is always written. If it is left unset,
        /// RegisterExtension sends DateTime.MinValue.
        /// </summary>
        public DateTime lastHeartbeatTime { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class ExtensionClientInfo : DynamicData
    {
        public string version { get; set; }
        public Description description { get; set; }
        public string company { get; set; }
        public string type { get; set; }
        /// <summary>
        /// The client record carries its own version, company and description, separate from those
        /// of the Extension that holds it.
        /// </summary>
        public string url { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class ExtensionServerInfo : DynamicData
    {
        public string url { get; set; }
        public Description description { get; set; }
        public string company { get; set; }
        public string type { get; set; }
        /// <summary>
        /// Each address is a separate adminEmail element, so an empty or null array writes no
        /// element at all.
        /// </summary>
        [XmlElement("adminEmail")]
        public string[] adminEmail { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class FaultToleranceConfigInfo : DynamicData
    {
        /// <summary>
        /// A plain int: if the element is absent, role keeps its default of 0.
        /// </summary>
        public int role { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostNumericSensorInfo : DynamicData
    {
        public string name { get; set; }
        /// <summary>
        /// The sensor's name and sensorType are strings taken as they come from the server.
        /// </summary>
        public string sensorType { get; set; }
    }

    // Element types of the host's "config.network.pnic", "config.network.vswitch" and
    // "config.storageDevice.hostBusAdapter" arrays, which the plug-in counts.
    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class PhysicalNic : DynamicData
    {
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostVirtualSwitch : DynamicData
    {
    }

    [XmlInclude(typeof(HostBlockHba))]
    [XmlInclude(typeof(HostFibreChannelHba))]
    [XmlInclude(typeof(HostInternetScsiHba))]
    [XmlInclude(typeof(HostParallelScsiHba))]
    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostHostBusAdapter : DynamicData
    {
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostBlockHba : HostHostBusAdapter
    {
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostFibreChannelHba : HostHostBusAdapter
    {
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostInternetScsiHba : HostHostBusAdapter
    {
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class HostParallelScsiHba : HostHostBusAdapter
    {
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class LocalizedMethodFault : DynamicData
    {
        /// <summary>
        /// The declared type is MethodFault, but the element's xsi:type chooses the class that is
        /// actually built. The fault classes each name their next subtype with XmlInclude, so the
        /// serializer can follow RuntimeFault to SecurityError to NoPermission.
        /// </summary>
        public MethodFault fault { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class MissingProperty : DynamicData
    {
        /// <summary>
        /// A MissingProperty reports a requested path that the server could not return, together
        /// with the fault that explains why.
        /// </summary>
        public LocalizedMethodFault fault { get; set; }
    }

    [XmlInclude(typeof(SecurityError))]
    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class RuntimeFault : MethodFault
    {
    }

    [XmlInclude(typeof(NoPermission))]
    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class SecurityError : RuntimeFault
    {
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class NoPermission : SecurityError
    {
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class ObjectContent : DynamicData
    {
        /// <summary>
        /// obj identifies the managed object that the following propSet and missingSet entries
        /// belong to.
        /// </summary>
        public ManagedObjectReference obj { get; set; }
        /// <summary>
        /// A path can land in either propSet or missingSet of the same ObjectContent. A caller that
        /// looks only in propSet sees a refused path, such as one denied with NoPermission, simply
        /// as absent.
        /// </summary>
        [XmlElement("propSet")]
        public DynamicProperty[] propSet { get; set; }
        [XmlElement("missingSet")]
        public MissingProperty[] missingSet { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class ObjectSpec : DynamicData
    {
        /// <summary>
        /// obj is the object where the property collector starts its search.
        /// </summary>
        public ManagedObjectReference obj { get; set; }
        /// <summary>
        /// skip uses the Specified pattern. Setting skip without skipSpecified sends nothing, and
        /// the server then applies its own default.
        /// </summary>
        public bool skip { get; set; }
        [XmlIgnore]
        public bool skipSpecified { get; set; }
        /// <summary>
        /// Each entry is written as a selectSet element; a TraversalSpec entry keeps its own type
        /// through the XmlInclude on SelectionSpec.
        /// </summary>
        [XmlElement("selectSet")]
        public SelectionSpec[] selectSet { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class PropertyFilterSpec : DynamicData
    {
        /// <summary>
        /// propSet says which properties to read, and objectSet says which objects to start from;
        /// RetrieveProperties needs both in each spec.
        /// </summary>
        [XmlElement("propSet")]
        public PropertySpec[] propSet { get; set; }
        [XmlElement("objectSet")]
        public ObjectSpec[] objectSet { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class PropertySpec : DynamicData
    {
        /// <summary>
        /// type is the managed object type the paths apply to, and pathSet lists property paths
        /// such as "config.network.pnic", each as its own pathSet element.
        /// </summary>
        public string type { get; set; }
        /// <summary>
        /// all is sent only together with allSpecified. When it is sent as true, the server returns
        /// every property of the type, not just the pathSet entries.
        /// </summary>
        public bool all { get; set; }
        [XmlIgnore]
        public bool allSpecified { get; set; }
        [XmlElement("pathSet")]
        public string[] pathSet { get; set; }
    }

    [XmlInclude(typeof(TraversalSpec))]
    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class SelectionSpec : DynamicData
    {
        /// <summary>
        /// A plain SelectionSpec carries only a name, which points back to a TraversalSpec with
        /// that name. This is how a traversal can repeat itself, for example through nested
        /// folders.
        /// </summary>
        public string name { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class TraversalSpec : SelectionSpec
    {
        /// <summary>
        /// From each object of type, the collector follows the property named by path, then applies
        /// selectSet to the objects reached.
        /// </summary>
        public string type { get; set; }
        public string path { get; set; }
        /// <summary>
        /// skip here uses the same Specified pattern as ObjectSpec.skip.
        /// </summary>
        public bool skip { get; set; }
        [XmlIgnore]
        public bool skipSpecified { get; set; }
        [XmlElement("selectSet")]
        public SelectionSpec[] selectSet { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class ServiceContent : DynamicData
    {
        /// <summary>
        /// These references are the _this values of the other calls: sessionManager for Login and
        /// Logout, propertyCollector for RetrieveProperties, and extensionManager for the extension
        /// calls. rootFolder is a starting point for traversals.
        /// </summary>
        public ManagedObjectReference rootFolder { get; set; }
        public ManagedObjectReference propertyCollector { get; set; }
        /// <summary>
        /// about carries the server's apiVersion and productLineId as strings.
        /// </summary>
        public AboutInfo about { get; set; }
        public ManagedObjectReference sessionManager { get; set; }
        public ManagedObjectReference extensionManager { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class UserSession : DynamicData
    {
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class VirtualDevice : DynamicData
    {
        /// <summary>
        /// key is an int with no Specified companion, so an absent element reads as 0.
        /// </summary>
        public int key { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class VirtualHardware : DynamicData
    {
        /// <summary>
        /// Each device element becomes one VirtualDevice; the actual subtype depends on what the
        /// serializer knows about the element's xsi:type.
        /// </summary>
        [XmlElement("device")]
        public VirtualDevice[] device { get; set; }
    }
}
