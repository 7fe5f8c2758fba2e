/*
 * Represents a discovered host in the topology and ties its collection state to licensing. A host
 * counts as checked when it has a collector. Assigning or clearing the collector takes the working
 * state's write lock and updates the target's license map, and removing the host drops its license
 * entry. CPU package, network and VM counts are read from schema attributes, with zero as the
 * fallback, and the VM figures depend on the collector's VM discovery flag. These counts feed the
 * object count, the workflow weight, the socket count and the status flags.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Cyleno.EMS.ClientAPI;
using Cyleno.EMS.Common.Utils;
using Cyleno.EMS.Core.Licensing;

namespace Cyleno.EMS.Core.Data.Model
{
    /// <summary>
    /// The Host class is used to hold information about a host obtained
    /// from the EMS. This information is not stored in the EM.
    /// </summary>
    public sealed class Host : TopologyElement, IBusinessView, IHostDataView, ISocketBasedLicensedObject, IWorkflowCount
    {
        private string m_id;
        private string m_name;

        public Host(string id, string name)
        {
            m_id = id;
            m_name = name;
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods",
            MessageId = "0",
            Justification = "Should never be null inside product.")]
        public override string ID {
            get {return m_id;}
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods",
            MessageId = "0",
            Justification = "Should never be null inside product.")]

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods",
            MessageId = "0",
            Justification = "Should never be null inside product.")]
        public override string Name {
            get {return m_name;}
            set 
            {
                // Rejects null or empty names; the constructor does not apply this check.
                Assert.ArgumentNotNullOrEmpty(value, "Name");
                m_name = value;
            }
        }

        public override DataType GetDataType()
        {
            return DataType.Host;
        }

        internal override void Remove()
        {
            // The license map is read through Container before the base removal and used after it,
            // so the entry is dropped once the host itself is removed.
            ILicenseMap licMap = LicMap;
            base.Remove();

            if (licMap != null)
            {
                licMap.RemoveEntry(this);
            }
        }

        public bool Licensed 
        { 
            get 
            {
                // An unchecked host reports itself as licensed without asking the license map.
                if (!Checked)
                {
                    return true;
                }

                return LicMap.CheckLicenseGranted(this);
            }
        }

        public bool Monitored 
        { 
            get
            {
                // Needs both a collector and a granted license; the && skips the license map when
                // the host is unchecked.
                return Checked && LicMap.CheckLicenseGranted(this);
            }
        }

        public override Collector Collector 
        {
            set
            {
                IReadWriteAccessProvider wm = WorkingState.ReadWriteLock;

                // Checked still reflects the old collector here, so each branch is a transition:
                // checked to unchecked, unchecked to checked, or no change in checked state.
                if (Checked && value == null)
                {
                    //host is being unchecked
                    using (wm.AcquireWriteLock(60000))
                    {
                        // The license is revoked while the host still has its collector; then the
                        // collector is cleared and licenses are distributed again, all under one
                        // write lock.
                        WorkingState.GetLicenseMap().RevokeLicense(this);
                        base.Collector = value;
                        WorkingState.DistributeLicense();
                    }
                }
                else if (!Checked && value != null)
                {
                    //host is being checked
                    using (wm.AcquireWriteLock(60000))
                    {
                        // The license map status is updated before the collector is assigned,
                        // inside the same write lock.
                        WorkingState.GetLicenseMap().UpdateStatus(this);                        
                        base.Collector = value;
                    }
                }
                else
                {
                    // Swapping one collector for another, or null for null, touches no licensing.
                    base.Collector = value;
                }
            }
        }

        public override int WorkflowTotal
        {
            get
            {
                Collector collector = Collector;
                // With no collector, the VM weight is still counted.
                bool addVM = true;
                if (collector != null)
                {
                    addVM = collector.EnableVMDiscovery;
                }

                ITopoWeight<Host>[] items = SchemaV1.Host.WorkflowPartial;

                int total = 0;
                for (int i=0; i<items.Length; i++)
                {
                    // VmCount is skipped only when the collector has VM discovery off; e.g.
                    // weights 5 and 3 (VmCount) give 8 with discovery on and 5 with it off.
                    if (addVM || items[i] != SchemaV1.Host.Attributes.VmCount)
                    {
                        total += items[i].GetWeight(this);
                    }
                }

                return total;
            }

        }

        public int CpuPackages
        {
            get { return SchemaV1.Host.Attributes.NumCpuPackages.Get(this, 0); }
        }

        public int Nets 
        { 
            get {return SchemaV1.Host.Attributes.Nets.Get(this, 0);}
        }
        
        public int VMs 
        { 
            get 
            {
                int vms = 0;
                Collector c = Collector;
                // Unlike WorkflowTotal, a host without a collector reports zero VMs.
                if (c != null && c.EnableVMDiscovery)
                {
                    vms = SchemaV1.Host.Attributes.VmCount.Get(this, 0);
                }
                return vms; 
            }
        }

        /// <summary>
        /// Determines whether the host can be monitored.
        /// </summary>
        public bool Checked 
        {
            get { return Collector != null; }
        }

        /// <summary>
        /// Determines whether this host is part of a cluster that is being
        /// collector in a split fashion.
        /// </summary>
        public bool Split {
            // Always false, so the split bit in GetFlags stays clear; IsSplit likewise ignores its
            // argument.
            get { return false;}
        }

        public bool IsSplit(bool splitEnabled)
        {
            return false;
        }

        public override int ObjectCount
        {
            get
            {
                int count = 1; //self

                // The host counts as 1, plus its VMs and networks; e.g. 10 VMs and 2 networks give
                // 13.
                IHostObjectCountSnapshot counter = GetObjectCountSnapshot();

                count += counter.VMs;
                count += counter.Nets;

                return count;
            }
        }

        public string Path
        {
            get
            {
                // Parent must be a Cluster, or the cast throws InvalidCastException; for a cluster
                // that is not real, the path starts at the target's endpoint host, e.g.
                // "vc1/hostA".
                if(((Cluster)Parent).Real)
                {
                    return string.Format("{0}/{1}", ((IBusinessView)Parent).Path, this.Name);
                }
                else
                {
                    return String.Format("{0}/{1}", 
                        ((TopologyContainer)Parent.Parent).Topology.Target.ConnectionSettings.Host,
                        Name);
                }
            }
        }

        private ILicenseMap LicMap
        {
            // Reached through Container, Topology and Target, so the host must be attached to a
            // topology with a target.
            get { return Container.Topology.Target.LicMap; }
        }

        protected override int GetFlags()
        {
            // Without a working state, no flags are computed.
            if (WorkingState == null)
                return 0;

            // Bits are 1 checked, 2 split, 4 licensed and 8 monitored; a checked, licensed host
            // gives 13, and an unchecked host gives 4 because Licensed is true then.
            return (Checked ? 0x01 : 0) |
                (Split ? 0x02 : 0) |
                (Licensed ? 0x04 : 0) |
                (Monitored ? 0x08 : 0 );
        }

        #region ISocketBasedLicensedObject Members

        public string LicensingObjectName
        {
            get { return Name; }
        }

        public int Sockets
        {
            // For socket-based licensing, sockets equal the host's CPU packages.
            get { return CpuPackages; }
        }

        private struct HostObjectCountSnapshotImpl : IHostObjectCountSnapshot
        {
            public int cpuPackages;
            public int nets;
            public int vms;

            public int CpuPackages
            {
                get { return cpuPackages; }
            }

            public int Nets
            {
                get { return nets; }
            }

            public int VMs
            {
                get { return vms; }
            }
        }

        public IHostObjectCountSnapshot GetObjectCountSnapshot()
        {
            // Copies the three counts at the time of the call, so later attribute changes do not
            // alter the returned snapshot.
            return new HostObjectCountSnapshotImpl {
                cpuPackages = CpuPackages,
                nets = Nets,
                vms = VMs
            };
        }

        #endregion
    }
}
