/*
 * Pairs a monitoring object of the class named by MPClass with the computer that hosts it, and
 * caches the host's principal name and the object's resource pool name. Read lazily walks every
 * instance of that class in a management group and builds a projection for each one that has a
 * hosting source. The public constructor runs that same scan and copies the fields of the first
 * projection whose host principal name matches the requested server. GetResourcePool then uses the
 * cached pool name to find the matching management service pool.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Administration;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Discovery;
using Microsoft.EnterpriseManagement.Monitoring;


namespace Cyleno.MPInstallLib
{
    public class ZentaRiaServerProjection
    {
        /// <summary>
        /// The class and pack names that Read uses to locate instances; the class is resolved
        /// inside this pack.
        /// </summary>
        public const string MPClass = "Cyleno.Virt.Extensions.VMware.EMServer";
        public const string MPName = "Cyleno.Virt.Extensions.VMware.BaseDiscovery";

        private MonitoringObject m_zentariaMonitoringObject;
        private MonitoringObject m_hostMonitoringObject;
        private String m_hostPrincipalName;
        private String m_resourcePool;


        /// <summary>
        /// Lazy iterator: no query runs until the sequence is enumerated, and each enumeration
        /// repeats all queries.
        /// </summary>
        internal static IEnumerable<ZentaRiaServerProjection> Read(ManagementGroup managementGroup)
        {
            // A missing pack gives null here, so Read returns an empty sequence rather than
            // failing.
            var managementPack = GetManagementPackByName(managementGroup, MPName); // throwIfNotFound = false
            if (managementPack != null)
            {
                var managementPackClass = managementGroup.EntityTypes.GetClass(MPClass, managementPack);
                var zentariaMonitoringObjectReader = managementGroup.EntityObjects.GetObjectReader<MonitoringObject>(managementPackClass, ObjectQueryOptions.Default);
                ManagementPackRelationship hostingRelationshipClass = managementGroup.EntityTypes.GetRelationshipClass(SystemRelationship.Hosting);

                foreach (var zentariaMonitoringObject in zentariaMonitoringObjectReader)
                {
                    // Asks for hosting relationships whose target is this object and keeps only
                    // the first one returned; its source is treated as the host computer.
                    var hostRelationship = managementGroup.EntityObjects.GetRelationshipObjectsWhereTarget<MonitoringObject>(zentariaMonitoringObject.Id, hostingRelationshipClass, DerivedClassTraversalDepth.OneLevel, TraversalDepth.OneLevel, ObjectQueryOptions.Default).FirstOrDefault();
                    MonitoringObject hostComputer = hostRelationship.SourceObject;
                    // Objects whose hosting source is null are skipped rather than yielded.
                    if (hostComputer != null)
                        yield return new ZentaRiaServerProjection(zentariaMonitoringObject, hostComputer);
                }
            }
        }

        /// <summary>
        /// Whitespace-only names are rejected with ArgumentNullException, the same as null.
        /// </summary>
        public ZentaRiaServerProjection(ManagementGroup managementGroup, string zentariaServerName)
        {
            if (managementGroup == null)
            {
                throw new ArgumentNullException("managementGroup");
            }

            if (String.IsNullOrWhiteSpace(zentariaServerName))
            {
                throw new ArgumentNullException("zentariaServerName");
            }

            // Scans all projections from Read and stops at the first match, so if two hosts share
            // a principal name, the one enumerated first wins.
            foreach (var zentariaMonitoringObject in Read(managementGroup))
            {
                // Comparison ignores case, so a request for "HOST1.EXAMPLE" matches a stored
                // "host1.example".
                if (String.Equals(zentariaServerName, zentariaMonitoringObject.m_hostPrincipalName, StringComparison.OrdinalIgnoreCase))
                {
                    this.m_zentariaMonitoringObject = zentariaMonitoringObject.m_zentariaMonitoringObject;
                    this.m_hostMonitoringObject = zentariaMonitoringObject.m_hostMonitoringObject;
                    this.m_hostPrincipalName = zentariaMonitoringObject.m_hostPrincipalName;
                    this.m_resourcePool = zentariaMonitoringObject.m_resourcePool;
                    break;
                }
            }

            // The field stays null only when the loop found no match, which is reported as an
            // invalid server name.
            if (this.m_zentariaMonitoringObject == null)
            {
                throw new ArgumentException("zentariaServerName");
            }
        }

        private ZentaRiaServerProjection(MonitoringObject monitoringObject, MonitoringObject hostMonitoringObject)
        {
            this.m_zentariaMonitoringObject = monitoringObject;
            this.m_hostMonitoringObject = hostMonitoringObject;
            // The as-cast leaves the cached name null when the property value is missing or not a
            // string.
            this.m_hostPrincipalName = hostMonitoringObject[null, "PrincipalName"].Value as String;
            // The resourcePool property is read against the object's least-derived non-abstract
            // class instead of a fixed class.
            this.m_resourcePool = monitoringObject[monitoringObject.GetLeastDerivedNonAbstractClass(), "resourcePool"].Value as String;
        }


        public MonitoringObject MonitoringObject
        {
            get { return this.m_zentariaMonitoringObject; }
        }

        public String HostPrincipalName
        {
            get { return this.m_hostPrincipalName; }
        }

        public String ResourcePool
        {
            get { return this.m_resourcePool; }
        }

        public ManagementGroup ManagementGroup
        {
            // No group is stored separately; it comes from the wrapped monitoring object.
            get { return this.m_zentariaMonitoringObject.ManagementGroup; }
        }

        public MonitoringObject HostComputer
        {
            get { return this.m_hostMonitoringObject; }
        }

        /// <summary>
        /// Returns the pool whose display name equals the configured resource pool name, ignoring
        /// case, or null when none matches.
        /// </summary>
        public ManagementServicePool GetResourcePool()
        {
            ManagementGroup managementGroup = this.ManagementGroup;
            ManagementServicePool managementResourcePool = null;
            // Pools are fetched anew on each call, so later pool changes are seen without
            // rebuilding the projection.
            IList<ManagementServicePool> managementResourcePools = managementGroup.Administration.GetManagementServicePools();
            for (int i = 0; i < managementResourcePools.Count; i++)
            {
                // String.Equals treats two nulls as equal, so a null pool name matches only a pool
                // whose DisplayName is also null.
                if (String.Equals(managementResourcePools[i].DisplayName, this.m_resourcePool, StringComparison.OrdinalIgnoreCase))
                {
                    managementResourcePool = managementResourcePools[i];
                    break;
                }
            }
            return managementResourcePool;
        }

        public override string ToString()
        {
            return m_zentariaMonitoringObject.FullName;
        }

        /// <summary>
        /// Looks up a pack by exact name; when nothing is found it returns null, or throws
        /// ArgumentException if throwIfNotFound is set.
        /// </summary>
        private static ManagementPack GetManagementPackByName(ManagementGroup managementGroup, string managementPackName, bool throwIfNotFound = false)
        {
            if (String.IsNullOrWhiteSpace(managementPackName))
            {
                throw new ArgumentNullException("managementPackName");
            }

            // The name is placed verbatim inside the quoted criteria expression, and only the
            // first result is kept.
            ManagementPack mp = managementGroup.ManagementPacks.GetManagementPacks(new ManagementPackCriteria(String.Format("Name='{0}'", managementPackName))).FirstOrDefault();
            if (mp == null)
            {
                if (throwIfNotFound)
                {
                    throw new ArgumentException("managementPackName");
                }
            }

            return mp;
        }
    }
}
