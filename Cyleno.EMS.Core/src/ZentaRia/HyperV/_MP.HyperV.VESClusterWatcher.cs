/*
 * Defines a discovery projection for a cluster watcher and an extension that builds one from a
 * Topology.HyperVCluster node. Create resolves the watcher class against the discovery source's
 * management group and creates the instance. It fills the key and name fields from the cluster
 * node. When a parent object is supplied, it links the instance through one of two relationship
 * definitions, chosen by the kind of the cluster's parent. The class and relationship definitions
 * are static fields shared by every call.
 */
using System;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Monitoring;

namespace Cyleno.ZentaRia.HyperV
{
    internal class VESClusterWatcher : DiscoveryObjectProjectionBase
    {
        public VESClusterWatcher(DiscoverySource discoveryData, EnterpriseManagementObject managementObject)
            : base(discoveryData, managementObject)
        {
        }

        /// <summary>
        /// Each property reads and writes the management object's property of the same name,
        /// passing null as the first indexer argument.
        /// </summary>
        public String FQDN
        {
            get { return (String)this.ManagementObject[null, "FQDN"].Value; }
            set { this.ManagementObject[null, "FQDN"].Value = value; }
        }

        public Int32 CollectionInterval
        {
            get { return (Int32)this.ManagementObject[null, "CollectionInterval"].Value; }
            set { this.ManagementObject[null, "CollectionInterval"].Value = value; }
        }

        public static ManagementPackClassDefinition ManagementPackClassDefinition = new ManagementPackClassDefinition("Cyleno.Virt.Extensions.HyperV.Library", "Cyleno.Virt.Extensions.HyperV.VESClusterWatcher");
    }

    internal static class HyperVClusterToClusterWatcherExt
    {
        internal static VESClusterWatcher Create(this Topology.HyperVCluster cluster, DiscoverySource discoverySource, EnterpriseManagementObject relationshipSource)
        {
            if (discoverySource == null)
            {
                throw new ArgumentNullException("discoverySource");
            }

            var instance = discoverySource.CreateInstance<VESClusterWatcher>(VESClusterWatcher.ManagementPackClassDefinition.Resolve(discoverySource.ManagementGroup));

            // The identity is the node's UUID as text, while the cluster's Id string serves as
            // both FQDN and DisplayName; CollectionInterval is not assigned here.
            instance.Id = cluster.NodeId.UUID.ToString();
            instance.FQDN = cluster.Id;
            instance.DisplayName = cluster.Id;

            if (relationshipSource != null)
            {
                // cluster.Parent is read only when a relationship source is given. A parent of any
                // kind other than VMMServer or Topology gets no relationship, and the instance is
                // returned unlinked.
                Topology.HVNodeType parentType = cluster.Parent.NodeType;
                if (parentType == Topology.HVNodeType.VMMServer)
                {
                    instance.CreateRelationship(relationshipSource, VESVMMWatcherContainsVESClusterWatcher);
                }
                else if (parentType == Topology.HVNodeType.Topology)
                {
                    instance.CreateRelationship(relationshipSource, VESMonitoringGroupContainsVESClusterWatcher);
                }
            }

            return instance;
        }

        internal static RelationshipClassDefinition VESMonitoringGroupContainsVESClusterWatcher = new RelationshipClassDefinition("Cyleno.Virt.Extensions.HyperV.Library", "Cyleno.Virt.Extensions.HyperV.VESMonitoringGroupContainsVESClusterWatcher");

        internal static RelationshipClassDefinition VESVMMWatcherContainsVESClusterWatcher = new RelationshipClassDefinition("Cyleno.Virt.Extensions.HyperV.Library", "Cyleno.Virt.Extensions.HyperV.VESVMMWatcherContainsVESClusterWatcher");
    }
}
