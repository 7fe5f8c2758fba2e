/*
 * Declares an object that adds or removes itself within an incremental discovery batch.
 */
using Microsoft.EnterpriseManagement.ConnectorFramework;


namespace Cyleno.ZentaRia.HyperV
{
	interface IDiscoveryObject
	{
		void Commit(IncrementalDiscoveryData incrementalDiscovery);
		void Remove(IncrementalDiscoveryData incrementalDiscovery);
	}
}
