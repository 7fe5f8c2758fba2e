/*
 * Discovery items that add or remove themselves in an incremental discovery data batch.
 */
using Microsoft.EnterpriseManagement.ConnectorFramework;

namespace Cyleno.ZentaRia.VMware.CollectorManagement
{
	interface IDiscoveryObject
	{
		void Commit(IncrementalDiscoveryData incrementalDiscovery);
		void Remove(IncrementalDiscoveryData incrementalDiscovery);
	}
}
