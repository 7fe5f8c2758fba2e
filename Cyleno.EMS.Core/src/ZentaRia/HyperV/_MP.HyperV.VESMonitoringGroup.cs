/*
 * Defines the monitoring group projection and an extension that creates it from the topology root
 * node. The group has no typed properties of its own. Create sets only its Id, from the root
 * node's UUID, and, when a relationship source is given, links it through the single hosting
 * relationship held in a static field.
 */
using System;
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Monitoring;
using Cyleno.ZentaRia.HyperV.Topology;

namespace Cyleno.ZentaRia.HyperV
{
    internal class VESMonitoringGroup : DiscoveryObjectProjectionBase
    {
        public VESMonitoringGroup(DiscoverySource discoveryData, EnterpriseManagementObject managementObject)
            : base(discoveryData, managementObject)
        {
        }

        public static ManagementPackClassDefinition ManagementPackClassDefinition = new ManagementPackClassDefinition("Cyleno.Virt.Extensions.HyperV.Library", "Cyleno.Virt.Extensions.HyperV.VESMonitoringGroup");
    }

    internal static class TopologyRootToMonitoringGroupExt
    {
        internal static VESMonitoringGroup Create(this Topology.TopologyRoot topoRoot, DiscoverySource discoverySource, EnterpriseManagementObject relationshipSource)
        {
            if (discoverySource == null)
            {
                throw new ArgumentNullException("discoverySource");
            }

            // Resolve is called on every Create with the discovery source's management group,
            // rather than a resolved class being cached.
            var instance = discoverySource.CreateInstance<VESMonitoringGroup>(VESMonitoringGroup.ManagementPackClassDefinition.Resolve(discoverySource.ManagementGroup));

            instance.Id = topoRoot.NodeId.UUID.ToString();

            // Unlike the watcher builders, no parent kind is inspected here: any non-null source
            // gets the same relationship.
            if (relationshipSource != null)
            {
                instance.CreateRelationship(relationshipSource, ZentaRiaServerHostsVESMonitoringGroup);
            }

            return instance;
        }

        /// <summary>
        /// The relationship name refers to the EMServer class, which is the class ZentaRiaServer
        /// resolves to.
        /// </summary>
        internal static RelationshipClassDefinition ZentaRiaServerHostsVESMonitoringGroup = new RelationshipClassDefinition("Cyleno.Virt.Extensions.HyperV.Library", "Cyleno.Virt.Extensions.HyperV.EMServerHostsVESMonitoringGroup");
    }
}
