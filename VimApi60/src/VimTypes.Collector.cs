namespace VimApi60
{
    using System;
    using System.Xml.Serialization;

    // Members of the vim25 data objects that the collector's vSphere client (025) reads besides
    // those in VimTypes.cs: the managers of the service content, the object of a filter update; the faults of the VM and host
    // tasks.

    public partial class ServiceContent
    {
        public ManagedObjectReference perfManager { get; set; }
        public ManagedObjectReference eventManager { get; set; }
        public ManagedObjectReference customFieldsManager { get; set; }
    }

    public partial class PropertyFilterUpdate
    {
        public ManagedObjectReference filter { get; set; }
    }

    public partial class ObjectUpdate
    {
        public ObjectUpdateKind kind { get; set; }
        public ManagedObjectReference obj { get; set; }
    }

    [XmlInclude(typeof(InvalidState))]
    public partial class VimFault
    {
    }

    [XmlInclude(typeof(InvalidPowerState))]
    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class InvalidState : VimFault
    {
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public partial class InvalidPowerState : InvalidState
    {
        public VirtualMachinePowerState existingState { get; set; }
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public enum ObjectUpdateKind
    {
        modify,
        enter,
        leave,
    }

    [XmlType(Namespace = "urn:vim25")]
    [Serializable]
    public enum VirtualMachineMovePriority
    {
        lowPriority,
        highPriority,
        defaultPriority,
    }
}
