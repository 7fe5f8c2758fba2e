using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace ixtaNex
{
    /// <summary>
    /// The statistics of one collection pass over one cluster: the cluster totals and one table
    /// per metric class, each keyed by the EntityID of its records. ExportedStatsCollection
    /// mirrors these tables for the WMI front end; ToString writes the record format that
    /// PlayBack reads back.
    /// </summary>
    [Serializable]
    public class VMwareStatsCollection
    {
        public VMwareCluster cluster = new VMwareCluster();
        public string clusterName = "";
        public DateTime sample = DateTime.MinValue;
        public string vem = "";
        public int interval;
        public string targetType = "";
        public int savedCount;
        public int registeredVMs;
        public bool datastorePublish;

        public Hashtable resourcePool = new Hashtable();
        public Hashtable hostProps = new Hashtable();
        public Hashtable hostStats = new Hashtable();
        public Hashtable hostCPUs = new Hashtable();
        public Hashtable hostDisks = new Hashtable();
        public Hashtable hostNets = new Hashtable();
        public Hashtable hostAdapterStats = new Hashtable();
        public Hashtable hostDSS = new Hashtable();
        public Hashtable hostDSCluster = new Hashtable();
        public Hashtable datastoreHostStats = new Hashtable();
        public Hashtable sensorStats = new Hashtable();
        public Hashtable vmProps = new Hashtable();
        public Hashtable vmStats = new Hashtable();
        public Hashtable vmDiskProps = new Hashtable();
        public Hashtable vmDisks = new Hashtable();
        public Hashtable vmNets = new Hashtable();
        public Hashtable datastoreVmStats = new Hashtable();
        public Hashtable hostSecurityProfile = new Hashtable();
        public Hashtable vmSnapshot = new Hashtable();

        /// <summary>
        /// The tables by the Configuration field that switches their metric class on.
        /// </summary>
        private Dictionary<string, Hashtable> tablesByClass()
        {
            return new Dictionary<string, Hashtable>
            {
                { "ResourcePool", resourcePool }, { "HostProperties", hostProps }, { "HostStats", hostStats },
                { "HostDiskStats", hostDisks }, { "HostAdapterStats", hostAdapterStats }, { "HostNetStats", hostNets },
                { "DatastoreCluster", hostDSCluster }, { "DatastoreHostStats", datastoreHostStats }, { "DatastoreStats", hostDSS },
                { "SensorStats", sensorStats }, { "VMProperties", vmProps }, { "VMStats", vmStats },
                { "DatastoreVmStats", datastoreVmStats }, { "VMDiskProperties", vmDiskProps }, { "VMDiskStats", vmDisks },
                { "VMNetStats", vmNets },
            };
        }

        /// <summary>
        /// Saves the tables of this pass for the next ones. A class that the configuration collects
        /// only every n-th interval (a value n greater than 1) keeps the tables saved when it was
        /// last collected, on the intervals in between.
        /// </summary>
        public VMwareStatsCollectionMemento createMemento(Configuration config, int incrementIndex, Dictionary<string, Hashtable> oldState)
        {
            Dictionary<string, Hashtable> state = new Dictionary<string, Hashtable>();
            foreach (KeyValuePair<string, Hashtable> table in tablesByClass())
            {
                int every = config == null ? 1 : config.isSet(table.Key);
                bool collected = every <= 1 || incrementIndex % every == 0;
                state[table.Key] = (collected || oldState == null || !oldState.ContainsKey(table.Key)) ? table.Value : oldState[table.Key];
            }
            return new VMwareStatsCollectionMemento(state);
        }

        /// <summary>
        /// Fills the tables that this pass left empty with the records saved in the memento, so
        /// that a class collected every n-th interval is published on every interval.
        /// </summary>
        public VMwareStatsCollection makeRollup(VMwareStatsCollectionMemento memento)
        {
            foreach (KeyValuePair<string, Hashtable> table in tablesByClass())
            {
                Hashtable saved;
                if (table.Value.Count == 0 && memento.State.TryGetValue(table.Key, out saved))
                {
                    foreach (DictionaryEntry entry in saved)
                    {
                        table.Value[entry.Key] = entry.Value;
                    }
                }
            }
            return this;
        }

        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("<VMwareStatsCollection clusterName='" + MetricClass.encode(cluster != null ? cluster.clusterName : "") + "' vem='" + vem + "' >\r\n");
            if (cluster != null)
            {
                builder.Append(cluster.ToString());
            }
            foreach (Hashtable table in new Hashtable[] { resourcePool, hostProps, hostStats, hostDisks, hostNets, hostAdapterStats, datastoreHostStats,
                hostDSS, hostDSCluster, sensorStats, vmProps, vmStats, vmDiskProps, vmDisks, vmNets, datastoreVmStats, hostSecurityProfile, vmSnapshot })
            {
                foreach (MetricClass metric in table.Values)
                {
                    builder.Append(metric.ToString());
                }
            }
            builder.Append("</VMwareStatsCollection>\r\n");
            return builder.ToString();
        }
    }
}
