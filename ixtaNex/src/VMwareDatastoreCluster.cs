/*
 * Holds one datastore cluster's capacity figures; its identity is built from the vCenter name and
 * the cluster id, not from the cluster name.
 */
using System;

namespace ixtaNex
{
    /// <summary>
    /// Capacity of one datastore cluster (storage pod) of a vCenter.
    /// </summary>
    [Serializable]
    public class VMwareDatastoreCluster : MetricClass
    {
        public string clusterName = "";
        public double freeGB;
        public double freePct;
        public double pressure;
        public double usedPct;
        public double vmTotal;
        public string clusterId = "";
        public string vcName = "";

        /// <summary>
        /// Returns the service id itself, e.g. vcName "vc1" and clusterId "p5" give "CDS:vc1:p5".
        /// </summary>
        public override string EntityID
        {
            get { return createServiceId(); }
        }

        public override string createServiceId()
        {
            return "CDS:" + vcName + ":" + clusterId;
        }
    }
}
