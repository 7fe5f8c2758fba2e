/*
 * Models a cluster in the topology and computes how many objects it contributes to monitoring. A
 * cluster is Checked when it has a collector, Real when its MORType is "ClusterComputeResource",
 * and Split when it is Real and the SplitClusters setting is on. ObjectCount, WorkflowTotal and
 * the flag bits derive from these states and from counts read through SchemaV1 attribute
 * accessors.
 */
using System;
using Cyleno.EMS.Common.Logging;

namespace Cyleno.EMS.Core.Data.Model
{
    public class Cluster : TopologyElement, IBusinessView, IClusterDataView, IWorkflowCount
    {
        private string m_id;
        private string m_name;

        public Cluster(string id, string name)
        {
            m_id = id;
            m_name = name;
        }

        public override string ID
        {
            get { return m_id; }
        }

        public override string Name
        {
            get
            {
                return m_name;
            }
            set
            {
                // The constructor does not check its arguments; only later renames to null or
                // empty are rejected.
                Cyleno.EMS.Common.Utils.Assert.ArgumentNotNullOrEmpty(value, nameof(Name));
                m_name = value;
            }
        }

        public bool Monitored
        {
            get { return Checked; }
        }

        public override DataType GetDataType()
        {
            return DataType.Cluster;
        }

        public int ResourcePools
        {
            get { return SchemaV1.Cluster.Attributes.ResourcePools.Get(this, 0); }
        }

        public int VirtualApps
        {
            get{ return SchemaV1.Cluster.Attributes.VirtualApps.Get(this, 0); }
        }

        struct ClusterObjectCountSnapshotImpl : IClusterObjectCountSnapshot
        {
            public int resourcePools;
            public int virtualApps;

            public int ResourcePools { get { return resourcePools; } }
            public int VirtualApps { get { return virtualApps; } }

            public int GetTotal()
            {
                return resourcePools + virtualApps;
            }
        }

        /// <summary>
        /// Copies both counts into a struct so a caller can use them and GetTotal without rereading
        /// the attributes.
        /// </summary>
        public IClusterObjectCountSnapshot GetObjectCountSnapshot()
        {
            return new ClusterObjectCountSnapshotImpl
            {
                resourcePools = ResourcePools,
                virtualApps = VirtualApps
            };
        }
        public override int WorkflowTotal
        {
            get
            {
                var l = SchemaV1.Cluster.WorkflowPartial;
                int res = 0;
                for (int i = 0; i < l.Length; ++i)
                {
                    res += l[i].GetWeight(this);
                }
                return res;
            }
        }

        /// <summary>
        /// Checked is true, if the cluster has a collector assigned.
        /// </summary>
        public bool Checked
        {
            get
            {
                return (this.Collector != null);
            }
        }

        /// <summary>
        /// True, if the cluster is real
        /// and SplitClusters setting is true in the settings.
        /// </summary>
        public bool Split
        {
            get
            {
                if (this.WorkingState != null)
                {
                    // Without a WorkingState the cluster is not split; the SplitClusters value is
                    // cast to bool, so it must hold a bool.
                    return IsSplit((bool)this.WorkingState.EMSettings.Get("SplitClusters").Value);
                }
                return false;
            }
        }


        public bool IsSplit(bool splitEnabled)
        {
            if (Real) return splitEnabled; else return false;
        }
        public override Int32 ObjectCount
        {
            get
            {
                // Example: a real, unsplit cluster with 2 resource pools, 1 vApp and two checked
                // hosts of 5 objects each counts 1 + 3 + 10 = 14; when split, the hosts are left
                // out and it counts 4.
                int res = Real ? 1 : 0;
                var counts = GetObjectCountSnapshot();
                res += counts.GetTotal();
                if (!Split)
                {
                    foreach (Host host in Children)
                    {
                        if (host.Checked)
                            res += host.ObjectCount;
                    }
                }
                return res;
            }
        }

        public string Path
        {
            // Casts Parent to TopologyContainer, so the cluster must sit directly under one; the
            // result joins the target host and the cluster name with "/".
            get { return string.Format("{0}/{1}", ((TopologyContainer)Parent).Topology.Target.ConnectionSettings.Host, Name); }
        }

        public string MORType
        {
            get { return Attributes.GetValue<string>("MORType"); }
        }

        public bool Real { get
            {
                // Ordinal, case-sensitive comparison; a null or different MORType makes the
                // cluster virtual.
                return String.Equals("ClusterComputeResource", MORType, StringComparison.Ordinal);
            }
        }

        private enum Flags
        {
            Checked = 0x01,
            Split = 0x02,
            Virtual = 0x04
        }

        protected override int GetFlags()
        {
            // Example: a checked virtual cluster gives 0x01 | 0x04 = 5; the Split bit cannot
            // appear with Virtual because IsSplit requires Real.
            return (Checked ? (int)Flags.Checked : 0)
                | (Split ? (int)Flags.Split : 0)
                | (!Real ? (int)Flags.Virtual : 0);
        }
    }
}
