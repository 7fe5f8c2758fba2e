/*
 * Finds the monitoring target whose host matches the instance's host name, ignoring case, while
 * holding a read lock on the shared state, and returns that target wrapped as management data.
 */
using System;
using System.Linq;
using Cyleno.EMS.ClientAPI;

namespace Cyleno.EMS.Core.ClientAPI
{
    internal sealed partial class TargetDataProvider
    {
        public ManagementClass GetInstance(ManagementClass inst)
        {
            TargetDataContract data = MakeProxy(inst);
            // The using block disposes the acquired lock when the method returns or throws.
            using (State.ReadWriteLock.AcquireReadLock(MIN_TIMEOUT_MS))
            {
                // The first matching target wins.
                var target = State.Targets.FirstOrDefault(t => t.ConnectionSettings.Host.Equals(data.HostName, StringComparison.OrdinalIgnoreCase));
                if (target == null)
                {
                    ThrowHelper.ThrowClApiMonitoringTargetInstanceNotFound(data.HostName);
                }
                return new ManagementData<TargetDataContract>(target);
            }
        }
    }
}
