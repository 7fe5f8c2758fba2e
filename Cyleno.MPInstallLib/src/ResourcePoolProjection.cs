/*
 * Presents a management server pool of a management group through its display name, its group and
 * the display names of its members. It also finds the ZentaRiaServerProjection entries that name
 * the pool. Read yields one projection for each pool the group reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EnterpriseManagement.Administration;

namespace Cyleno.MPInstallLib
{
    public class ResourcePoolProjection
    {
        private ManagementServicePool m_resourcePool;
        
        /// <summary>
        /// Because Read is an iterator, it checks managementGroup and fetches the pools only once
        /// enumeration starts, not when it is called.
        /// </summary>
        public static IEnumerable<ResourcePoolProjection> Read(Microsoft.EnterpriseManagement.ManagementGroup managementGroup)
        {
            if (managementGroup == null)
            {
                throw new ArgumentNullException("managementGroup");
            }

            var resourcepoolList = managementGroup.Administration.GetManagementServicePools();
            for (int i = 0; i < resourcepoolList.Count; ++i)
            {
                yield return new ResourcePoolProjection(resourcepoolList[i]);
            }
        }

        private ResourcePoolProjection(ManagementServicePool resourcePool)
	    {
            if (resourcePool == null)
            {
                throw new ArgumentNullException("resourcePool");
            }
            m_resourcePool = resourcePool;
	    }

        public string Name
        {
            get { return m_resourcePool.DisplayName; }
        }

        public Microsoft.EnterpriseManagement.ManagementGroup ManagementGroup
        {
            get { return m_resourcePool.ManagementGroup; }
        }

        public List<string> Members
        {
            get
            {
                var members = m_resourcePool.Members;
                // A pool without a member list gives an empty list rather than null.
                if (members != null)
                {
                    return members.Select(e => e.DisplayName).ToList();
                }
                return new List<string>(0);
            }
        }

        public List<ZentaRiaServerProjection> GetContainedZentaRiaServers()
        {
            var result = new List<ZentaRiaServerProjection>(1);
            // Reads every ZentaRiaServerProjection of the group again on each call and keeps those
            // whose ResourcePool equals this pool's display name, ignoring case.
            var zentariaServerList = ZentaRiaServerProjection.Read(ManagementGroup).ToList();
            for (int i = 0; i < zentariaServerList.Count; ++i)
            {
                if (String.Equals(zentariaServerList[i].ResourcePool, Name, StringComparison.OrdinalIgnoreCase))
                {
                    result.Add(zentariaServerList[i]);
                }
            }
            return result;
        }
    }

}
