namespace VimApi40
{
    using System;
    using System.ComponentModel;
    using System.Xml.Serialization;

    // Base types of the vim25 data objects and faults, in the shape the generated client gives them.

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

        public object val { get; set; }
    }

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
}
