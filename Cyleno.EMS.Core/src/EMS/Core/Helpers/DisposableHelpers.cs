/*
 * Provides a helper that tracks whether its owner has been disposed, and a routine that removes
 * certain discovered objects from an Operations Manager management group. The helper's flag is set
 * through TrySet in Dispose, and CheckNotDisposed throws once the flag is set. RemoveHvStubs
 * connects to the named server, reads the objects selected by two class names, and removes them in
 * one incremental discovery commit.
 */
using System;
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.ConnectorFramework;
using Microsoft.EnterpriseManagement.Monitoring;
using Cyleno.ZentaRia.HyperV;

namespace Cyleno.EMS.Core.Helpers
{
    internal sealed class DisposableObjectHelper
    {
        private object m_target;
        private readonly InterlockedBoolean m_disposed = new InterlockedBoolean(false);

        public DisposableObjectHelper(object target)
        {
            m_target = target;
        }

        public void CheckNotDisposed()
        {
            if (m_disposed)
            {
                // The exception names the target's type, or the helper's own type when no target
                // was given.
                throw new ObjectDisposedException((m_target ?? this).GetType().FullName);
            }
        }

        public bool Dispose()
        {
            return m_disposed.TrySet(true);
        }
    }

    public static class OMUtils
    {
        public static void RemoveHvStubs(string serverName)
        {
            using (ManagementGroup mg = new ManagementGroup(serverName))
            {      
                IObjectReader<MonitoringObject> stubs = ManagementGroupConnector.ReadObjects(mg,
                    "Cyleno.Virt.Extensions.VMware.BaseDiscovery",
                    "Cyleno.Virt.Extensions.HyperV.DiscoveryTarget");

                IncrementalDiscoveryData idd = new IncrementalDiscoveryData();

                foreach (MonitoringObject vcenterObj in stubs)
                    idd.Remove(vcenterObj);
                // All removals go out in this single commit; the group is unchanged until it runs.
                idd.Commit(mg);
            }
        }
    }
}
