/*
 * Wraps one new management object created by DiscoverySource and, optionally, a
 * health-service-should-manage relationship pointing at it, and writes them into an incremental
 * discovery batch. CreateHealthServiceShouldManageEntityRelationship must run before Commit for
 * the relationship to be written. Calling it again replaces the earlier relationship. Commit adds
 * the object first, then the source health service only when it is new, then the relationship.
 * Remove queues only objects that already exist in the management group.
 */
using System;
using System.Collections.Generic;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.ConnectorFramework;

namespace Cyleno.ZentaRia.VMware.CollectorManagement
{
    internal class DiscoveryObjectProjection : IDiscoveryObject
    {
        public readonly EnterpriseManagementObject ManagementObject;

        private DiscoverySource m_discoveryData;
        /// <summary>
        /// Null until CreateHealthServiceShouldManageEntityRelationship runs, so Commit writes the
        /// bare object; it holds only the latest relationship.
        /// </summary>
        private CreatableEnterpriseManagementRelationshipObject m_healthServiceShouldManageEntityRelationship;

        internal DiscoveryObjectProjection(DiscoverySource discoveryData, EnterpriseManagementObject managementObject)
        {
            m_discoveryData = discoveryData;
            ManagementObject = managementObject;
        }

        public void CreateHealthServiceShouldManageEntityRelationship(String healthServiceShouldManageEntityPrincipalName)
        {
            // Reuses the health service found by principal name, case-insensitively, or gets an
            // unsaved new one from DiscoverySource.
            EnterpriseManagementObject healthServiceShouldManageEntity = m_discoveryData.CreateHealthServiceInstance(healthServiceShouldManageEntityPrincipalName);
            CreatableEnterpriseManagementRelationshipObject healthServiceShouldManageEntityRelationship = m_discoveryData.CreateHealthServiceShouldManageEntityRelationship();
            healthServiceShouldManageEntityRelationship.SetSource(healthServiceShouldManageEntity);
            healthServiceShouldManageEntityRelationship.SetTarget(ManagementObject);

            m_healthServiceShouldManageEntityRelationship = healthServiceShouldManageEntityRelationship;
        }

        /// <summary>
        /// Lets a projection be passed wherever an EnterpriseManagementObject is expected;
        /// converting a null projection throws NullReferenceException.
        /// </summary>
        public static implicit operator EnterpriseManagementObject(DiscoveryObjectProjection instance)
        {
            return instance.ManagementObject;
        }

        public void Commit(IncrementalDiscoveryData incrementalDiscovery)
        {
            incrementalDiscovery.Add(ManagementObject);

            if (m_healthServiceShouldManageEntityRelationship != null)
            {
                EnterpriseManagementObject healthServiceShouldManageEntity = m_healthServiceShouldManageEntityRelationship.SourceObject;
                // A health service found in the management group is not added again; only one
                // created by CreateHealthServiceInstance, which is new, goes into the batch with
                // the relationship.
                if (healthServiceShouldManageEntity != null && healthServiceShouldManageEntity.IsNew)
                    incrementalDiscovery.Add(healthServiceShouldManageEntity);

                incrementalDiscovery.Add(m_healthServiceShouldManageEntityRelationship);
            }
        }

        public void Remove(IncrementalDiscoveryData incrementalDiscovery)
        {
            // A new object was never stored, so there is nothing to remove.
            if (!ManagementObject.IsNew)
                incrementalDiscovery.Remove(ManagementObject);
        }
    }
}
