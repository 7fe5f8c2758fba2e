/*
 * Defines the VMM watcher projection and an extension that builds it from a Topology.VMMServer
 * node. Create resolves the watcher class against the discovery source's management group and
 * copies the server's UUID and name onto the new instance. When a relationship source is supplied,
 * it links the instance with the one containment relationship defined here.
 */
using System;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Monitoring;

namespace Cyleno.ZentaRia.HyperV
{
    internal class VESVMMWatcher : DiscoveryObjectProjectionBase
    {
        public VESVMMWatcher(DiscoverySource discoveryData, EnterpriseManagementObject managementObject)
            : base(discoveryData, managementObject)
        {
        }

        /// <summary>
        /// These accessors map one-to-one onto management object properties of the same name. A
        /// null Version value comes back as null, since the String cast accepts it.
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

        public Int32 CollectionInterval
        {
            get { return (Int32)this.ManagementObject[null, "CollectionInterval"].Value; }
            set { this.ManagementObject[null, "CollectionInterval"].Value = value; }
        }

        public static ManagementPackClassDefinition ManagementPackClassDefinition = new ManagementPackClassDefinition("Cyleno.Virt.Extensions.HyperV.Library", "Cyleno.Virt.Extensions.HyperV.VESVMMWatcher");
    }

    internal static class VMMServerToVMMWatcherExt
    {
        internal static VESVMMWatcher Create(this Topology.VMMServer vmmServer, DiscoverySource discoverySource, EnterpriseManagementObject relationshipSource)
        {
            if (discoverySource == null)
            {
                throw new ArgumentNullException("discoverySource");
            }

            var instance = discoverySource.CreateInstance<VESVMMWatcher>(VESVMMWatcher.ManagementPackClassDefinition.Resolve(discoverySource.ManagementGroup));

            // Id is the node UUID as text, and FQDN and DisplayName both take the server's Id;
            // Version and CollectionInterval are not set here.
            instance.Id = vmmServer.NodeId.UUID.ToString();
            instance.FQDN = vmmServer.Id;
            instance.DisplayName = vmmServer.Id;

            if (relationshipSource != null)
            {
                // No parent check is made, so any non-null source is linked through
                // VESMonitoringGroupContainsVESVMMWatcher, whatever object it is.
                instance.CreateRelationship(relationshipSource, VESMonitoringGroupContainsVESVMMWatcher);
            }

            return instance;
        }

        internal static RelationshipClassDefinition VESMonitoringGroupContainsVESVMMWatcher = new RelationshipClassDefinition("Cyleno.Virt.Extensions.HyperV.Library", "Cyleno.Virt.Extensions.HyperV.VESMonitoringGroupContainsVESVMMWatcher");
    }

}
