/*
 * Hands out a new DiscoverySource for a fixed management group, so each discovery run gets its own
 * list of projections and its own lazily loaded health service data.
 */
using	Microsoft.EnterpriseManagement;

namespace Cyleno.ZentaRia.HyperV
{
	internal    sealed  class   ManagementObjectDiscovery
    {
		private	ManagementGroup		m_managementGroup;

		public	ManagementObjectDiscovery(ManagementGroup managementGroup)
		{
			m_managementGroup	=	managementGroup;
		}	//	public	ManagementObjectDiscovery(ManagementGroup managementGroup)

		public	DiscoverySource	CreateDiscoverySource()
		{
			return	new DiscoverySource(this.m_managementGroup);
		}	//	public	DiscoverySource	CreateDiscoverySource()
	}		//	internal    sealed  class   ManagementObjectDiscovery
}
