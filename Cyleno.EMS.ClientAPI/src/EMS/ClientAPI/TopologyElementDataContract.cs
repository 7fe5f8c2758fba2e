/*
 * A topology element record keyed by ID, carrying ElementId, TargetId, Parent and a collector
 * link; MonitoringGroup and CollectorGuid are writable, Counters is an int array, and
 * AssignMonitoringGroup is declared as a method.
 */
using System;

namespace Cyleno.EMS.ClientAPI
{
    [DataContractClass("RALVOVEL_TopologyElement")]
    public interface TopologyElementDataContract : IContract
    {
        /// <summary>
        /// The key is ID, which is separate from the ElementId property.
        /// </summary>
        [Id("ID")]
        string ID { get; }

        [Property("ElementId")]
        string ElementId { get; }

        [Property("TargetId")]
        string TargetId { get; }
        
        [Property("Name")]
        string Name { get; }

        [Property("Parent")]
        string Parent { get; }

        [Property("Enabled")]
        bool Enabled { get; }

        [Property("MonitoringGroup")]
        string MonitoringGroup { get; set; }

        [Property("CollectorGuid")]
        string CollectorGuid { get; set; }

        [Property("Type")]
        string Type { get; }

        [Property("Counters")]
        int[] Counters { get; }

        [Property("Flags")]
        int Flags { get; }

        [Method]
        void AssignMonitoringGroup(String monGroupName);
    }
}
