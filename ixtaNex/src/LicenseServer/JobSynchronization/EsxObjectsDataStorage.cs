/*
 * Two synchronization storages turn the current targets and the jobs received from the server into
 * sets of sync items. In each class, GetOldSet walks the target table, casting each value to
 * FullTarget, and asks the TargetManager singleton for the inclusions already recorded for that
 * target. GetNewSet builds items from the received Job array. Both inputs reach the DataStorage
 * base through the constructor.
 */
using ixtaNex.Collectors;
using ixtaNex.SynchronizationFramework;
using System.Collections;
using LandaRia;

namespace ixtaNex.LicenseServer.JobSynchronization
{
    /// <summary>
    /// Storage for cluster-level items, one per cluster inclusion name on the old side and one per
    /// job on the new side.
    /// </summary>
    public class ClusterObjectDataStorage : JobDataStorage
    {
        public ClusterObjectDataStorage(Hashtable targets, Job[] jobs)
            : base(targets, jobs) { }

        /// <summary>
        /// Gets old set
        /// </summary>
        /// <value> Old set </value>
        protected override ixtaNex.SynchronizationFramework.Set GetOldSet(Hashtable data)
        {
            Set result = new Set();
            // Each target can add items from three separate inclusion tables (cluster, not
            // cluster, cluster not monitored), so a name present in two tables is passed to Add
            // twice.
            foreach (string k in data.Keys)
            {
                FullTarget t = (FullTarget)data[k];

                // A null table means the target has no inclusions of that kind, and that table is
                // skipped.
                Hashtable ht = TargetManager.getInstance().getInclusionsCluster(t.target);

                if (ht != null)
                {
                    foreach (string m in ht.Keys)
                    {
                        result.Add(new ClusterObjectSyncroItem(t.target.hostname, t.target.port, m));
                    }
                }

                ht = TargetManager.getInstance().getInclusionsNotCluster(t.target);
                if (ht != null)
                {
                    foreach (string m in ht.Keys)
                    {
                        result.Add(new ClusterObjectSyncroItem(t.target.hostname, t.target.port, m));
                    }
                }
                ht = TargetManager.getInstance().getInclusionsClusterNotMonitor(t.target);
                if (ht != null)
                {
                    foreach (string m in ht.Keys)
                    {
                        result.Add(new ClusterObjectSyncroItem(t.target.hostname, t.target.port, m));
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Gets new set
        /// </summary>
        /// <value> New set </value>
        protected override ixtaNex.SynchronizationFramework.Set GetNewSet(Job[] data)
        {
            Set result = new Set();
            foreach (Job elem in data)
            {
                MonitoringHost inclusion = elem.MonitoringHosts;
                // Any exception raised inside this block is swallowed, so a job whose host or
                // connection data cannot be read adds no item while the other jobs still do.
                try
                {
                    // The job's MOR becomes the cluster name of the item.
                    string clusterName = elem.MOR;
                    bool representsCluster = false;
                    // The object counts as a cluster only when the job Id contains
                    // ClusterComputeResource; an Id without that text gives isCluster false.
                    if (elem.Id.Contains("ClusterComputeResource"))

                    {
                        representsCluster = true;
                    }
                    ClusterObject clusterObject = new ClusterObject(elem.Monitored, clusterName, representsCluster);
                    result.Add(new ClusterObjectSyncroItem(inclusion.Hostname, inclusion.ConnectionSpec.Port.ToString(),
                        inclusion, clusterObject, clusterObject.ClusterName, clusterObject.isCluster));
                }
                catch { }
            }
            return result;
        }

    }

    /// <summary>
    /// Storage for EsxObject items, each tied to a target, an object name and a cluster value.
    /// </summary>
    public class EsxObjectsDataStorage : JobDataStorage
    {
        public EsxObjectsDataStorage(Hashtable targets, Job[] jobs)
            : base(targets, jobs) { }

        /// <summary>
        /// Gets old set
        /// </summary>
        /// <value> Old set </value>
        protected override Set GetOldSet(Hashtable data)
        {
            Set result = new Set();
            foreach (string k in data.Keys)
            {
                FullTarget t = (FullTarget)data[k];

                Hashtable ht = TargetManager.getInstance().getInclusionsHostCluster(t.target);
                // eHT is fetched without a target argument and is looked up with the same keys as
                // ht to find the target hostname that owns each name.
                Hashtable eHT = TargetManager.getInstance().getInclusionsHostTarget();
                if (ht != null)
                {
                    foreach (string m in ht.Keys)
                    {
                        // Only names whose owner matches this target are kept, compared
                        // case-insensitively through ToLower. Every key of ht must be present in
                        // eHT, because eHT[m].ToString() is called on the looked-up value.
                        if (eHT[m].ToString().ToLower() == t.target.hostname.ToLower())
                        {
                            // The value that ht holds for the name is passed as the item's last
                            // argument.
                            result.Add(new EsxObjectSyncroItem(t.target.hostname, t.target.port, m, ht[m].ToString()));
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Gets new set
        /// </summary>
        /// <value> New set </value>
        protected override Set GetNewSet(Job[] data)
        {
            Set result = new Set();
            foreach (Job elem in data)
            {
                MonitoringHost inclusion = elem.MonitoringHosts;
                // A job adds one item per EsxObject of its monitoring host, keyed by the object
                // Path, and a job with an empty Objects array adds none.
                foreach (EsxObject host in inclusion.Objects)
                {
                    // Every object of a job shares the job's MOR as its cluster value.
                    string cluster = elem.MOR;

                    result.Add(new EsxObjectSyncroItem(inclusion.Hostname, inclusion.ConnectionSpec.Port.ToString(),
                        host.Path, inclusion, host, cluster));
                }
            }
            return result;
        }

    }
}
