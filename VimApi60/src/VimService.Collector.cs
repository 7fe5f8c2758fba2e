/*
 * Adds to the same VimService class the calls that need an object reference from an earlier query.
 * Value-returning methods pass their arguments, in parameter order, to Invoke under the method's
 * own name and cast item 0 of the result array. The XmlInclude attributes here merge with those on
 * the other part of the class, so Event[] and PerfCounterInfo[] join the array types accepted as
 * xsi:typed values. Methods whose names end in _Task return a reference to a server-side task, and
 * the work's outcome has to be read from that task. The void commands report failure only by an
 * exception from Invoke.
 */
namespace VimApi60
{
    using System;
    using System.Web.Services.Description;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;

    // The vim25 operations that the collector's vSphere client (025 ixtaNex.Collectors.VimClient)
    // wraps: performance, events and property filters, the server clock, and the VM, host and
    // vApp tasks of its command server. Optional parameters that it never sends are left out.
    [XmlInclude(typeof(Event[]))]
    [XmlInclude(typeof(PerfCounterInfo[]))]
    public partial class VimService
    {
        /// <summary>
        /// Every method here sends "urn:vim25/6.0" as the SOAPAction, the same one the
        /// constructor's part of the class uses.
        /// </summary>
        [SoapDocumentMethod("urn:vim25/6.0", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public DateTime CurrentTime(ManagedObjectReference _this)
        {
            // The cast unboxes the returnval into a DateTime. This is the server's clock, which
            // can differ from the local one.
            return (DateTime)this.Invoke("CurrentTime", new object[] { _this })[0];
        }

        /// <summary>
        /// QueryPerf is called on the performance manager and sends each PerfQuerySpec as its own
        /// querySpec element, so several entities can be asked for in one round trip.
        /// </summary>
        [SoapDocumentMethod("urn:vim25/6.0", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public PerfEntityMetricBase[] QueryPerf(ManagedObjectReference _this, [XmlElement("querySpec")] PerfQuerySpec[] querySpec)
        {
            // The result is typed by its base class PerfEntityMetricBase; each element's xsi:type
            // decides which subclass is built.
            return (PerfEntityMetricBase[])this.Invoke("QueryPerf", new object[] { _this, querySpec })[0];
        }

        [SoapDocumentMethod("urn:vim25/6.0", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void RefreshHealthStatusSystem(ManagedObjectReference _this)
        {
            // Called on a host's health status system reference; it returns nothing, and a refused
            // request shows up only as an exception.
            this.Invoke("RefreshHealthStatusSystem", new object[] { _this });
        }

        [SoapDocumentMethod("urn:vim25/6.0", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ManagedObjectReference CreateCollectorForEvents(ManagedObjectReference _this, EventFilterSpec filter)
        {
            // Called on the event manager. The returned reference names a new event collector, and
            // later calls such as SetCollectorPageSize target that collector, not the manager.
            return (ManagedObjectReference)this.Invoke("CreateCollectorForEvents", new object[] { _this, filter })[0];
        }

        [SoapDocumentMethod("urn:vim25/6.0", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void SetCollectorPageSize(ManagedObjectReference _this, int maxCount)
        {
            // maxCount is a plain int and is always sent, so passing 0 sends an explicit 0 rather
            // than leaving the page size unset.
            this.Invoke("SetCollectorPageSize", new object[] { _this, maxCount });
        }

        [SoapDocumentMethod("urn:vim25/6.0", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ManagedObjectReference CreateFilter(ManagedObjectReference _this, PropertyFilterSpec spec, bool partialUpdates)
        {
            // Called on the property collector. The returned filter reference stays registered on
            // the server until DestroyPropertyFilter is called on it, and its changes come back
            // through CheckForUpdates.
            return (ManagedObjectReference)this.Invoke("CreateFilter", new object[] { _this, spec, partialUpdates })[0];
        }

        [SoapDocumentMethod("urn:vim25/6.0", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void DestroyPropertyFilter(ManagedObjectReference _this)
        {
            // _this here is the filter reference that CreateFilter returned, not the property
            // collector.
            this.Invoke("DestroyPropertyFilter", new object[] { _this });
        }

        [SoapDocumentMethod("urn:vim25/6.0", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public UpdateSet CheckForUpdates(ManagedObjectReference _this, string version)
        {
            // Called on the property collector that owns the filters. version is the string the
            // server gave in the previous UpdateSet, so each call asks only for the changes made
            // since then.
            return (UpdateSet)this.Invoke("CheckForUpdates", new object[] { _this, version })[0];
        }

        [SoapDocumentMethod("urn:vim25/6.0", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ManagedObjectReference PowerOnVM_Task(ManagedObjectReference _this, ManagedObjectReference host)
        {
            // A null host is not written into the request, so the server picks the host itself.
            return (ManagedObjectReference)this.Invoke("PowerOnVM_Task", new object[] { _this, host })[0];
        }

        [SoapDocumentMethod("urn:vim25/6.0", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ManagedObjectReference PowerOffVM_Task(ManagedObjectReference _this)
        {
            // Power-off and the reset and suspend calls below take only the virtual machine as
            // _this. Each returns a task reference without waiting for the power state to change.
            return (ManagedObjectReference)this.Invoke("PowerOffVM_Task", new object[] { _this })[0];
        }

        [SoapDocumentMethod("urn:vim25/6.0", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ManagedObjectReference ResetVM_Task(ManagedObjectReference _this)
        {
            return (ManagedObjectReference)this.Invoke("ResetVM_Task", new object[] { _this })[0];
        }

        [SoapDocumentMethod("urn:vim25/6.0", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ManagedObjectReference SuspendVM_Task(ManagedObjectReference _this)
        {
            return (ManagedObjectReference)this.Invoke("SuspendVM_Task", new object[] { _this })[0];
        }

        [SoapDocumentMethod("urn:vim25/6.0", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ManagedObjectReference RemoveAllSnapshots_Task(ManagedObjectReference _this, bool consolidate)
        {
            // consolidate is a plain bool and is always sent, so false is sent explicitly rather
            // than left to the server's default.
            return (ManagedObjectReference)this.Invoke("RemoveAllSnapshots_Task", new object[] { _this, consolidate })[0];
        }

        [SoapDocumentMethod("urn:vim25/6.0", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ManagedObjectReference RevertToCurrentSnapshot_Task(ManagedObjectReference _this, ManagedObjectReference host)
        {
            // Reverts _this to its current snapshot. As with PowerOnVM_Task, a null host is left
            // out of the request.
            return (ManagedObjectReference)this.Invoke("RevertToCurrentSnapshot_Task", new object[] { _this, host })[0];
        }

        [SoapDocumentMethod("urn:vim25/6.0", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void RebootGuest(ManagedObjectReference _this)
        {
            // The guest calls here and below return nothing and no task, so the caller gets no
            // handle for following their progress.
            this.Invoke("RebootGuest", new object[] { _this });
        }

        [SoapDocumentMethod("urn:vim25/6.0", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void ShutdownGuest(ManagedObjectReference _this)
        {
            this.Invoke("ShutdownGuest", new object[] { _this });
        }

        [SoapDocumentMethod("urn:vim25/6.0", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void StandbyGuest(ManagedObjectReference _this)
        {
            this.Invoke("StandbyGuest", new object[] { _this });
        }

        [SoapDocumentMethod("urn:vim25/6.0", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void ResetGuestInformation(ManagedObjectReference _this)
        {
            // ResetGuestInformation and UnmountToolsInstaller follow the same no-result pattern as
            // the guest power calls above.
            this.Invoke("ResetGuestInformation", new object[] { _this });
        }

        [SoapDocumentMethod("urn:vim25/6.0", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void UnmountToolsInstaller(ManagedObjectReference _this)
        {
            this.Invoke("UnmountToolsInstaller", new object[] { _this });
        }

        [SoapDocumentMethod("urn:vim25/6.0", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ManagedObjectReference EnterMaintenanceMode_Task(ManagedObjectReference _this, int timeout)
        {
            // Called on a host reference. timeout is an int, so it is always sent even when it is
            // 0.
            return (ManagedObjectReference)this.Invoke("EnterMaintenanceMode_Task", new object[] { _this, timeout })[0];
        }

        [SoapDocumentMethod("urn:vim25/6.0", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ManagedObjectReference ExitMaintenanceMode_Task(ManagedObjectReference _this, int timeout)
        {
            // Exit uses the same shape as Enter, including the always-sent timeout.
            return (ManagedObjectReference)this.Invoke("ExitMaintenanceMode_Task", new object[] { _this, timeout })[0];
        }

        [SoapDocumentMethod("urn:vim25/6.0", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ManagedObjectReference PowerOnVApp_Task(ManagedObjectReference _this)
        {
            // _this is a vApp reference, and the result is again a task reference.
            return (ManagedObjectReference)this.Invoke("PowerOnVApp_Task", new object[] { _this })[0];
        }

        [SoapDocumentMethod("urn:vim25/6.0", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ManagedObjectReference PowerOffVApp_Task(ManagedObjectReference _this, bool force)
        {
            // force is always sent, because the bool has no Specified companion.
            return (ManagedObjectReference)this.Invoke("PowerOffVApp_Task", new object[] { _this, force })[0];
        }

        [SoapDocumentMethod("urn:vim25/6.0", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ManagedObjectReference CloneVM_Task(ManagedObjectReference _this, ManagedObjectReference folder, string name, VirtualMachineCloneSpec spec)
        {
            // _this is the source virtual machine, and folder and name place the copy; the spec
            // describes the clone. The new machine's reference is not returned here, only a task
            // reference.
            return (ManagedObjectReference)this.Invoke("CloneVM_Task", new object[] { _this, folder, name, spec })[0];
        }

        [SoapDocumentMethod("urn:vim25/6.0", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ManagedObjectReference MigrateVM_Task(ManagedObjectReference _this, ManagedObjectReference pool, ManagedObjectReference host, VirtualMachineMovePriority priority)
        {
            // pool or host may be null and is then left out of the request; priority is written as
            // the XML name of the enum value.
            return (ManagedObjectReference)this.Invoke("MigrateVM_Task", new object[] { _this, pool, host, priority })[0];
        }

        [SoapDocumentMethod("urn:vim25/6.0", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public Event[] ValidateMigration(ManagedObjectReference _this, [XmlElement("vm")] ManagedObjectReference[] vm, ManagedObjectReference pool, ManagedObjectReference host)
        {
            // Each reference in vm is written as its own vm element, so one call checks several
            // machines. The returned Event array lists what the server found against the move, and
            // its elements may be Event subclasses.
            return (Event[])this.Invoke("ValidateMigration", new object[] { _this, vm, pool, host })[0];
        }
    }
}
