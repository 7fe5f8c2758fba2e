/*
 * Holds a management group and makes a DiscoverySource bound to it for a given management pack
 * class; each call returns a new source with its own list of created objects.
 */
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.ConnectorFramework;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Discovery;
using Microsoft.EnterpriseManagement.Monitoring;

namespace Cyleno.ZentaRia.VMware.CollectorManagement
{
	internal sealed class ManagementObjectDiscovery
	{
		private ManagementGroup m_managementGroup;

		public ManagementObjectDiscovery(ManagementGroup managementGroup)
		{
			m_managementGroup = managementGroup;
		}

		public DiscoverySource CreateDiscoverySource(ManagementPackClass managementPackClass)
		{
			return new DiscoverySource(m_managementGroup, managementPackClass);
		}
	}
}
