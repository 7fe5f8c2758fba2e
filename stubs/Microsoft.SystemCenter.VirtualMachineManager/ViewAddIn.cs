// Stand-in for the VMM console's add-in SDK: the base of a view add-in and the context objects of
// the scope selected in the console. The console (not here) creates the add-in through the
// System.AddIn pipeline, puts the control from CreateViewControl into its view, calls
// SetCurrentScope when the selection changes and OnHide when the view is hidden.
using System;
using System.Collections.Generic;
using System.Windows;

namespace Microsoft.SystemCenter.VirtualMachineManager.UIAddIns
{
    public abstract class ViewAddInBase
    {
        public abstract FrameworkElement CreateViewControl();

        public virtual void SetCurrentScope(ContextTypes.AddInContextType scopeType, ContextTypes.ContextObject scopeObject)
        {
        }

        public virtual void OnHide()
        {
        }
    }
}

namespace Microsoft.SystemCenter.VirtualMachineManager.UIAddIns.ContextTypes
{
    public enum AddInContextType
    {
        Host,
        Cluster
    }

    public abstract class ContextObject
    {
        public Guid ID { get; set; }
    }

    public class HostContext : ContextObject
    {
        public string Name { get; set; }
        /// <summary>Bytes.</summary>
        public long TotalMemory { get; set; }
        /// <summary>MHz.</summary>
        public int ProcessorSpeed { get; set; }
        public int CoresPerCPU { get; set; }
        public int LogicalProcessorCount { get; set; }
    }

    public class ClusterContext : ContextObject
    {
        public string ClusterName { get; set; }
        public IEnumerable<Guid> NodeIds { get; set; }
    }
}
