/*
 * Names the management packs and classes used for Hyper-V discovery, plus a default collection
 * interval for the topology view.
 */
namespace Cyleno.ZentaRia.HyperV
{
	internal static class Constants
	{
		internal const string BASE_DISCOVERY_MP = "Cyleno.Virt.Extensions.VMware.BaseDiscovery";
		internal const string HYPERV_LIBRIRY_MP = "Cyleno.Virt.Extensions.HyperV.Library";
		internal const string HYPERV_STUB_CLASS_NAME = "Cyleno.Virt.Extensions.HyperV.Stub";
		internal const string HYPERV_DISCOVERYTARGET_CLASS_NAME = "Cyleno.Virt.Extensions.HyperV.DiscoveryTarget";
		internal const string HYPERV_VMM_CLASS_NAME = "Cyleno.Virt.Extensions.HyperV.SCVMMServer";
		/// <summary>
		/// Default topology view collection interval; the unit depends on the code that reads it.
		/// </summary>
		internal const int DEFAULT_TOPOLOGY_VIEW_COLLECTION_INTERVAL = 300;
	}
}
