/*
 * Builds the dashboard status snapshots, one for VMware servers and one for Hyper-V, from VemApi
 * and the licence record. GetCurrentStatus walks each target's clusters to count connections and
 * hosts. It then walks the collectors to count unreachable, inactive and upgrade-waiting agents,
 * and finally reads the single licence record. GetHypervCurrentStatus may first run Hyper-V
 * discovery, guarded by a session flag, then reports Hyper-V server counts and Hyper-V CPU licence
 * figures. Both return a JsonCurrentStatus built from the plain public-field classes at the end of
 * the file.
 */
using System.Linq;
using Cyleno.EMS.ClientAPI;
using System;
using Cyleno.Ves.UI.Utils;
using Cyleno.EMS.ClientApi.Ext.View;
using log4net;

namespace Cyleno.Ves.UI.Operations
{
    public class Dashboard : WebServerOperations
    {
        /// <summary>
        /// Used only to log a failed Hyper-V discovery.
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger("Dashboard");

        /// <summary>
        /// Agents in a failed vCenter connection are left out of every connection and host count.
        /// </summary>
        public JsonCurrentStatus GetCurrentStatus()
        {
            int hostCount = 0;
            int unmonitoredHostCount = 0;
            int unreachableTargetCount = 0;
            int unreachableHostCount = 0;
            // Example: an unreachable target with clusters of 3 and 2 hosts adds 5 to hostCount
            // and 5 to unreachableHostCount. The same target counted as reachable adds 5 to
            // hostCount and nothing to unreachableHostCount.
            foreach (var target in VemApi.Targets)
            {
                if (target.FailedVc())
                    continue;

                // An unreachable target is still walked below, so its hosts stay in the host
                // total.
                if (!target.Available)
                    unreachableTargetCount++;

                foreach (var c in target.Topology.Clusters)
                {
                    hostCount += c.Hosts.Count;
                    // A host counts as unmonitored only when its target is reachable. Hosts of an
                    // unreachable target are counted as unreachable instead.
                    unmonitoredHostCount += (from h in c.Hosts where (!h.Monitored && h.Target.Available) select h).Count();
                    if (!target.Available)
                        unreachableHostCount += c.Hosts.Count;
                }
            }

            int unreachableCollectors = 0;
            int inactiveCollectors = 0;
            int collectorsWaitingUpgrade = 0;
            foreach (var collector in VemApi.Collectors)
            {
                // IsCollectorObsolete is evaluated twice per collector below. Only its "Warning"
                // result affects these counts.
                var colStatus = VemApi.GetCollectorStatus(collector);
                // An agent waiting for an upgrade is counted under upgrade, not inactive, even
                // when it is free. It can also count as unreachable at the same time.
                if (colStatus == CollectorStatus.Free && IsCollectorObsolete(collector) != "Warning")
                    inactiveCollectors++;
                // This test is independent of the status checks, so one collector can add to two
                // counters.
                if (!collector.Available)
                    unreachableCollectors++;
                if (IsCollectorObsolete(collector) == "Warning")
                    collectorsWaitingUpgrade++;
            }

            // The total filters with FailedVc just as the loop skips, so unreachable never exceeds
            // total.
            var connections = new JsonCSConnections()
            {
                total = VemApi.Targets.Count(t => !t.FailedVc()),
                unreachable = unreachableTargetCount
            };
            var hosts = new JsonCSHosts()
            {
                total = hostCount,
                unmonitored = unmonitoredHostCount,
                unreachable = unreachableHostCount
            };
            // The total counts every collector, and the three sub-counts may overlap, so they need
            // not add up to it.
            var collectors = new JsonCSCollectors()
            {
                total = VemApi.Collectors.Count,
                unreachable = unreachableCollectors,
                inactive = inactiveCollectors,
                upgrade = collectorsWaitingUpgrade
            };
            var connector = VemClientSession.GetConnector<LicenseDataContract>();
            // Single() throws unless exactly one license record exists.
            var license = connector.Enumerate().Single();
            var expirationDate = license.ExpirationDate;
            // Used sockets come from GetCheckedSockets, not the licence record; the Hyper-V
            // variant instead reads HypervUsedCPUs.
            var jsonLicense = new JsonCSLicense()
            {
                total = license.CpuNumber,
                used = GetCheckedSockets(),
                expired = license.Expired,
				expiring = license.Expiring,
                expirationDate = expirationDate,
                supportExpired = license.SupportExpired
            };

            return new JsonCurrentStatus()
            {
                connections = connections,
                hosts = hosts,
                collectors = collectors,
                license = jsonLicense
            };
        }

        /// <summary>
        /// Hyper-V discovery runs at most once per session flag. withoutDiscover skips it and
        /// returns cached data.
        /// </summary>
        public JsonCurrentStatus GetHypervCurrentStatus(bool withoutDiscover = false)
        {
            // Discovery is skipped when the caller passes withoutDiscover or when the session flag
            // is already cleared.
            if (!withoutDiscover && SessionData.NeedHypervDiscover)
            {
                try
                {
                    DynamicInvoker<HyperVServerDataContract> invoker = new DynamicInvoker<HyperVServerDataContract>(this.VemClientSession);
                    invoker.Scripting.DiscoverHyperVData(true, 0);
                    
                }
                catch (ClApiException<MethodFault> e)
                {
                    // Only MethodFault exceptions are caught and logged; any other exception
                    // propagates, though the finally block still clears the flag.
                    Logger.Error("\"Refresh Hyper-V Hosts\" function failed with an error.", e);
                }
                finally
                {
                    // The flag is cleared even if discovery failed, so a failure is logged once
                    // instead of being retried on every poll.
                    SessionData.NeedHypervDiscover = false;
                }
            }

            // Like the VMware path, this throws unless exactly one licence record exists.
            var connector = VemClientSession.GetConnector<LicenseDataContract>();
            var license = connector.Enumerate().Single();
            var expirationDate = license.ExpirationDate;
            var jsonLicense = new JsonCSLicense()
            {
                total = license.HypervCpuNumber,
                used = license.HypervUsedCPUs,
                expired = license.Expired,
				expiring = license.Expiring,
                expirationDate = expirationDate,
                supportExpired = license.SupportExpired
            };

            // The Hyper-V snapshot leaves connections and collectors null and hosts.unreachable at
            // 0. Unmonitored counts servers whose Monitored flag is false.
            return new JsonCurrentStatus()
            {
                hosts = new JsonCSHosts()
                {
                    total = VemApi.HypervServers.Count,
                    unmonitored = VemApi.HypervServers.Count(s => !s.Monitored),
                },
                license = jsonLicense
            };
        }
    }

    public class JsonCSConnections
    {
        public int total;
        public int unreachable;

    }

    public class JsonCSHosts
    {
        public int total;
        public int unmonitored;
        public int unreachable;
    }

    public class JsonCSCollectors
    {
        public int total;
        public int inactive;
        public int unreachable;
        public int upgrade;
    }

    public class JsonCSLicense
    {
        public int total;
        public int used;
        public bool expired;
        public DateTime expirationDate;
        public bool expiring;
        public bool supportExpired;
    }

    /// <summary>
    /// Any part may be null; the Hyper-V status fills only hosts and license.
    /// </summary>
    public sealed class JsonCurrentStatus
    {
        public JsonCSConnections connections;
        public JsonCSHosts hosts;
        public JsonCSCollectors collectors;
        public JsonCSLicense license;
    }
}
