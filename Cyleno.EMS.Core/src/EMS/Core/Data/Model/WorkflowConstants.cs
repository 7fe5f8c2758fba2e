/*
 * Integer constants, one for each object kind. Several kinds share a value: DsCluster,
 * ResourcePool and VirtualApp are all 13, and DistrVSwitch and HostVswitch are both 1.
 */
using System.Linq;

namespace Cyleno.EMS.Core.Data.Model
{
    /// <summary>
    /// Workflow constants, mapped from Cyleno.vSphere.Workflow.
    /// </summary>
	static class WorkflowConstants
	{
		public const int Datastore = 28;
		public const int DistrVSwitch = 1;
		public const int DsCluster = 13;
		public const int ResourcePool = 13;
		public const int VirtualApp = 13;
		public const int Cluster = 145;
		public const int Host = 107;
		public const int HostNet = 3;
		public const int HostVswitch = 1;
		public const int Vm = 56;
        public const int HostBusAdapter = 6;
	}
}
