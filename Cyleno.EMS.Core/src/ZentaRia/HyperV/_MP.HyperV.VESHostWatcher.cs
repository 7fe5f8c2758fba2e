/*
 * Defines a discovery projection for a host watcher and an extension that builds one from a
 * Topology.HyperVServer node. Create resolves the class against the discovery source's management
 * group and creates the instance. It copies the server's UUID, name and monitoring state onto it.
 * When a relationship source is passed, it picks one of three containment relationships from the
 * kind of the server's parent. The class and relationship definitions are static fields shared
 * across calls.
 */
using System;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Monitoring;

namespace Cyleno.ZentaRia.HyperV
{
    internal class VESHostWatcher : DiscoveryObjectProjectionBase
    {
        public VESHostWatcher(DiscoverySource discoveryData, EnterpriseManagementObject managementObject)
            : base(discoveryData, managementObject)
        {
        }

        /// <summary>
        /// These are typed accessors over the management object's properties, looked up by the same
        /// names with null as the first indexer argument. Each getter casts the stored value to the
        /// declared type.
        /// </summary>
        public String FQDN
        {
            get { return (String)this.ManagementObject[null, "FQDN"].Value; }
            set { this.ManagementObject[null, "FQDN"].Value = value; }
        }

        public String Version
        {
            get { return (String)this.ManagementObject[null, "Version"].Value; }
            set { this.ManagementObject[null, "Version"].Value = value; }
        }

        public Boolean MonitoringEnabled
        {
            get { return (Boolean)this.ManagementObject[null, "MonitoringEnabled"].Value; }
            set { this.ManagementObject[null, "MonitoringEnabled"].Value = value; }
        }

        public Int32 CollectionInterval
        {
            get { return (Int32)this.ManagementObject[null, "CollectionInterval"].Value; }
            set { this.ManagementObject[null, "CollectionInterval"].Value = value; }
        }

        public static ManagementPackClassDefinition ManagementPackClassDefinition = new ManagementPackClassDefinition("Cyleno.Virt.Extensions.HyperV.Library", "Cyleno.Virt.Extensions.HyperV.VESHostWatcher");
    }

    internal static class HyperVServerToHostWatcherExt
    {
        internal static VESHostWatcher Create(this Topology.HyperVServer server, DiscoverySource discoverySource, EnterpriseManagementObject relationshipSource)
        {
            // Only discoverySource is checked; a null server fails later, when its NodeId is read.
            if (discoverySource == null)
            {
                throw new ArgumentNullException("discoverySource");
            }

            var instance = discoverySource.CreateInstance<VESHostWatcher>(VESHostWatcher.ManagementPackClassDefinition.Resolve(discoverySource.ManagementGroup));

            // Version and CollectionInterval are not assigned by Create.
            instance.Id = server.NodeId.UUID.ToString();
            instance.FQDN = server.Id;
            instance.DisplayName = server.Id;
            // This is true only when the status equals MonitoringStatus.Monitored; every other
            // status value stores false.
            instance.MonitoringEnabled = server.MonitoringStatus == MonitoringStatus.Monitored;

            if (relationshipSource != null)
            {
                // The parent kind picks the relationship: Topology, VMMServer or HyperVCluster.
                // Any other kind matches no case, so the watcher is returned without a
                // relationship even though a source was given.
                switch (server.Parent.NodeType)
                {
                    case Topology.HVNodeType.Topology:
                        instance.CreateRelationship(relationshipSource, VESMonitoringGroupContainsVESHostWatcher);
                        break;
                    case Topology.HVNodeType.VMMServer:
                        instance.CreateRelationship(relationshipSource, VESVMMWatcherContainsVESHostWatcher);
                        break;
                    case Topology.HVNodeType.HyperVCluster:
                        instance.CreateRelationship(relationshipSource, VESClusterWatcherContainsVESHostWatcher);
                        break;
                }
            }

            return instance;
        }

        internal static RelationshipClassDefinition VESMonitoringGroupContainsVESHostWatcher = new RelationshipClassDefinition("Cyleno.Virt.Extensions.HyperV.Library", "Cyleno.Virt.Extensions.HyperV.VESMonitoringGroupContainsVESHostWatcher");

        internal static RelationshipClassDefinition VESVMMWatcherContainsVESHostWatcher = new RelationshipClassDefinition("Cyleno.Virt.Extensions.HyperV.Library", "Cyleno.Virt.Extensions.HyperV.VESVMMWatcherContainsVESHostWatcher");

        internal static RelationshipClassDefinition VESClusterWatcherContainsVESHostWatcher = new RelationshipClassDefinition("Cyleno.Virt.Extensions.HyperV.Library", "Cyleno.Virt.Extensions.HyperV.VESClusterWatcherContainsVESHostWatcher");
    }
}
