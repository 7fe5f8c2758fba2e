/*
 * Models a monitored virtualization topology as a tree of elements rooted in containers. Each
 * element added through Add is also registered by ID in its container's topology table, and Remove
 * unregisters whole subtrees. Assigning a collector or monitoring group to one element pushes the
 * value to parents, children and, for clusters, the target's datastore container. Private
 * binding-tagged members expose fields and counters to the data contract. DatastoreContainer is a
 * fixed-ID element whose counts come from attributes, and SchemaV1 holds the static attribute
 * names and weights used to read those attributes and sum workflow totals.
 */
using System;
using Cyleno.EMS.Common.ADT;
using Cyleno.EMS.Common.Logging;
using System.ComponentModel;
using Cyleno.EMS.ClientAPI;
using Cyleno.EMS.Core.Licensing;

namespace Cyleno.EMS.Core.Data.Model
{
    /// <summary>
    /// The private members tagged with DataContractPropertyBinding and DataContractMethodBinding
    /// below are named by the strings the contract binds to.
    /// </summary>
    [DataContractProvider(typeof(TopologyElementDataContract))]
    public abstract class TopologyElement : BaseTreeNode<TopologyElement>, Data.Repository.IDataEntity, IWorkflowCount
    {
        public abstract string ID { get; }
        public abstract string Name { get; set; }

        public abstract DataType GetDataType();
        
        // number of objects managed by EMS 
        public abstract int ObjectCount { get; }
        
        /// <summary>
        /// Reported in slot 0 of the Counters array. DatastoreContainer computes it by summing
        /// GetWeight over SchemaV1's WorkflowPartial list.
        /// </summary>
        public abstract int WorkflowTotal { get; }
        
        /// <summary>
        /// Resolves the owning container: this element itself if it is a container, otherwise the
        /// nearest container ancestor, or null when none exists.
        /// </summary>
        public TopologyContainer Container
        {
            get
            {
                if (this.GetDataType() == DataType.Container)
                    return this as TopologyContainer;
                
                // Walks up one Parent at a time and stops at the first node whose data type is
                // Container.
                for (var node = this.Parent; node != null; node = node.Parent)
                    if (node.GetDataType() == DataType.Container)
                        return node as TopologyContainer;

                return null;
            }
        }
        /// <summary>
        /// Removes a subtree depth-first: descendants are unregistered from the topology table
        /// before this element's own ID, and the node is detached from the tree last.
        /// </summary>
        internal virtual void Remove()
        {
            // A detached or root element is left untouched, including its table entry.
            if (Parent == null)
                return;

            // The table is resolved while this element is still attached, since Container walks
            // the Parent chain.
            var table = Container.Topology.TopoElementsTable;
            // The shared empty array avoids allocating a copy when there are no children.
            var children = ChildNodes.Count > 0 ? ChildNodes.ToArray() : Common.Utils.EmptyArray<TopologyElement>.Instance;
            /*in case RemoveNode changes childrens collection which will affect loop itself*/
            TopologyElement child;
            for (int i = 0; i < children.Length; i++)
            {
                child = children[i];
                // Each child unregisters itself and all of its descendants from the table.
                child.Remove();
            }
            // Example: for a cluster with two hosts, both host IDs are dropped by the recursive
            // calls before the cluster's ID is dropped here.
            table.Remove(ID);
            this.RemoveNode();
        }

        /// <summary>
        /// The attribute store is created bound to this element, so Attributes is never null.
        /// </summary>
        public TopologyElement() { m_topologyAttributes = new TopologyAttributes(this); }

        TopologyAttributes m_topologyAttributes;
        public AttributeCollection<TopologyElement> Attributes { get { return m_topologyAttributes; } }

        /// <summary>
        /// Each factory builds the node and attaches it through the overridden Add, so the new node
        /// is also registered in the topology table.
        /// </summary>
        public TopologyElement CreateHost(string id, string name)            { return Add(new Host(id, name)); }
        public TopologyElement CreateCluster(string id, string name)         { return Add(new Cluster(id, name)); }
        public TopologyElement CreateDatastoreContainer()                    { return Add(new DatastoreContainer()); }

        /// <summary>
        /// Nodes are the same when their IDs are equal as ordinal strings; two null IDs also
        /// compare equal.
        /// </summary>
        protected override bool IsEquals(TopologyElement anotherNode)
        {
            return string.Equals(ID, anotherNode.ID);
        }

        protected override TopologyElement Add(TopologyElement node)
        {
            // Registration happens before tree insertion. This requires the element to sit under a
            // container, otherwise Container is null and this line throws NullReferenceException.
            this.Container.Topology.TopoElementsTable.Add(node.ID, node);
            return base.Add(node);
        }

        /// <summary>
        /// An absent attribute yields default(T), for example 0 for counts or null for strings. The
        /// overload below lets the caller choose the fallback instead.
        /// </summary>
        protected internal T GetAttribute<T>(string name)                           { T val; return Attributes.TryGetValue(name, out val) ? val : default(T); }
        protected internal T GetAttribute<T>(string name, T defaultVal)             { T val; return Attributes.TryGetValue(name, out val) ? val : defaultVal; }
       
        /// <summary>
        /// Produces "[type:ID:Name]", using the data type's name from EnumExt.GetName.
        /// </summary>
        public override string ToString() { return Common.Utils.StringExt.SaveConcat(new object[] { "[", Common.Utils.EnumExt.GetName(this.GetDataType()), ":", ID, ":", Name, "]" }); }
        /// <summary>
        /// Tag passed to every NTrace.Debug call in this class.
        /// </summary>
        string TID = "TE";

        /// <summary>
        /// -1 means the element has no database row yet, which IsNew reports.
        /// </summary>
        internal int _dbid = -1;
        public  int DbId
        {
            get { return _dbid;   }
            set { _dbid = value; }
        }

        public bool IsNew() { return DbId == -1; }

        /// <summary>
        /// One buffer per element, overwritten and returned on every read of _Counters. Slots a
        /// data type never writes stay 0.
        /// </summary>
        readonly int[] CountersArray = new int[8];


        // supporting streaming service
        internal virtual int ParentID 
        { 
            get
            { 
                // Direct children of a container report -1. Otherwise the parent's DbId is used,
                // so an unsaved parent also yields -1.
                if (base.Parent.GetDataType() == DataType.Container) 
                    return -1;

                return base.Parent.DbId;
            } 
        }
        /// <summary>
        /// Delegates up the tree until some override supplies the value.
        /// </summary>
        internal virtual int TargetID { get { return base.Parent.TargetID; } }
        /// <summary>
        /// Stores the collector directly: no availability check, propagation, logging or count
        /// publishing, unlike the Collector setter. RestoreCollector below does the same.
        /// </summary>
        internal void EntityInstanceSetCollector(Collector collector) { _collector = collector; }

        int? _collectorDbId;
        /// <summary>
        /// The live collector's DbId takes precedence. The stored value is only returned while no
        /// collector object is attached, and the setter changes only that stored value.
        /// </summary>
        public int? CollectorDbId { get { return _collector == null ? _collectorDbId : (int?)_collector.DbId; } set { _collectorDbId = value; } }
 
        Collector _collector;
        public Collector RestoreCollector { set { _collector = value; } }
        /// <summary>
        /// Setting a collector cascades through the tree. Each step assigns the field before
        /// touching neighbours, so when a neighbour's setter calls back with the same value, it
        /// returns early at the unchanged-value check and the recursion ends.
        /// </summary>
        public virtual Collector Collector
        {
            get
            {
                return _collector;
            }

            set
            {
                // Containers never take a collector, and assigning the current value does nothing.
                if (GetDataType() == DataType.Container ||
                    _collector == value)
                    return;


                // A non-null collector that is not Available is ignored silently; null is always
                // accepted.
                if (value != null && !value.Available)
                    return;

                var prevCollector = _collector;
                // Must precede the propagation below; see the early return for unchanged values.
                _collector = value;
                CollectorDbId = value != null ? value.DbId : (int?)null;

                // Logging happens only when the element belongs to a target.
                if(this.Target != null)
                { 
                    if (_collector == null)
                        NTrace.Debug(TID, "Remove Collector from \"{0}\" with MOR: {1}", ((IBusinessView)this).Path, ID);
                    else
                        NTrace.Debug(TID, "Set Collector \"{0}\" with GUID \"{1}\" to \"{2}\" with MOR: {3}",
                                      _collector.Name, _collector.Guid, ((IBusinessView)this).Path, ID);
                }

                // Both the old and new collectors republish their object counts under the working
                // state's lock, since this element moved between them.
                if(prevCollector != null)
                    prevCollector.PublishObjectCount(WorkingState.ReadWriteLock);
                if (_collector != null)
                    _collector.PublishObjectCount(WorkingState.ReadWriteLock);

                // Clearing path: nothing below this block runs when the collector becomes null.
                if (_collector == null)
                {
                    // The parent loses its collector only once none of its children remain
                    // checked.
                    if(Parent != null)
                    if(!Parent.HasCheckedChildren)
                        Parent.Collector = null;

                    // Every child is cleared, checked or not.
                    foreach (var child in this.Children)
                        child.Collector = null;

                    // The target's datastore container is cleared too, but only while the target
                    // is disabled.
                    if(this.Target.DatastoreContainer != null)
                    if (!this.Target.Enabled)
                         this.Target.DatastoreContainer.Collector = null;

                    return;
                }
                
                var lastMonGroup = _monitoringGroup;
                // The monitoring group is taken from the collector and written to the field
                // directly, bypassing the MonitoringGroup setter and its propagation.
                _monitoringGroup = _collector.MonitoringGroup;

                if (this.Target != null)
                   NTrace.Debug(TID, "Set Monitoring Group \"{0}\" to \"{1}\" with MOR: {2}. From Collector \"{3}\" with GUID \"{4}\"", 
                                       _monitoringGroup.Name, ((IBusinessView)this).Path, ID, _collector.Name, _collector.Guid);

                // The collector is pushed upward only into a non-container parent that is checked
                // and not split.
                if (Parent != null && Parent.GetDataType() != DataType.Container && !((IBusinessView)Parent).Split && ((IBusinessView)Parent).Checked )
                    Parent.Collector = _collector;


                // A split element passes the collector to its checked children only when the
                // monitoring group actually changed. A non-split element always passes it to them.
                if (((IBusinessView)this).Split)
                {
                    if (_monitoringGroup != lastMonGroup)
                        foreach (var child in Children)
                            if (((IBusinessView)child).Checked)
                                child.Collector = _collector;
                }
                else
                    foreach (var child in this.Children)
                        if (((IBusinessView)child).Checked)
                            child.Collector = _collector;


                // For ESX or vCenter clusters, the datastore container follows the cluster's
                // collector when the collector supports datastore jobs. DatastoreContainer's own
                // setter still rejects it unless the target is enabled.
                if (GetDataType() == DataType.Cluster &&
                    this.Target != null &&
                    (this.Target.Platform == VirtualizationPlatform.ESX || this.Target.Platform == VirtualizationPlatform.vCenter) &&
                    this.Target.DatastoreContainer != null &&
                    _collector.IsDatastoreJobSupported)
                    this.Target.DatastoreContainer.Collector = _collector;

            }
        }

        /// <summary>
        /// False for an element with no children.
        /// </summary>
        internal bool HasCheckedChildren { get { foreach (var child in this.Children) if (((IBusinessView)child).Checked) return true; return false; } }

        MonitoringGroup _monitoringGroup;
        /// <summary>
        /// Unlike Collector, a monitoring group spreads to every child, checked or not, and to a
        /// non-container parent without further conditions.
        /// </summary>
        public virtual MonitoringGroup MonitoringGroup
        {
            get
            {
                return _monitoringGroup;
            }
            set
            {
                // Equality check plus assigning the field first stop the parent and child setters
                // from calling each other endlessly.
                if (_monitoringGroup == value)
                    return;
                
                _monitoringGroup = value;

                if (Target != null && _monitoringGroup != null) 
                    NTrace.Debug(TID, "Set Monitoring Group \"{0}\" to \"{1}\" with MOR: {2}",  _monitoringGroup.Name, ((IBusinessView)this).Path, ID);

                if (Parent != null && Parent.GetDataType() != DataType.Container)
                    Parent.MonitoringGroup = _monitoringGroup;

                foreach (var child in Children)
                    child.MonitoringGroup = _monitoringGroup;

                // Clusters on ESX or vCenter also hand the group to the target's datastore
                // container.
                if (GetDataType() == DataType.Cluster &&
                    this.Target != null && 
                    (this.Target.Platform == VirtualizationPlatform.ESX || this.Target.Platform == VirtualizationPlatform.vCenter) &&
                    this.Target.DatastoreContainer != null)
                    this.Target.DatastoreContainer.MonitoringGroup = _monitoringGroup;
            }
        }

        internal WorkingState WorkingState
        {
            get { return Target.WorkingState; }
        }

        /// <summary>
        /// Resolved through Container, so it needs the element to be under a container.
        /// </summary>
        public Target Target
        {
            get { return this.Container.Topology.Target; }
        }

        #region Data contract

        /// <summary>
        /// Unique across targets. Example: host "vc01" and ID "host-12" give "vc01_host-12".
        /// </summary>
        [DataContractPropertyBinding("ID")]
        string _ID { get { return Target.ConnectionSettings.Host + "_" + ID; } }

        [DataContractPropertyBinding("ElementId")]
        string _ElementId { get { return ID; } }

        [DataContractPropertyBinding("TargetId")]
        string _TargetId { get { return Target.ConnectionSettings.Host; } }

        [DataContractPropertyBinding("Name")]
        string _Name { get { return Name; } }

        [DataContractPropertyBinding("Parent")]
        string _Parent { get { return Parent == null ? string.Empty : Parent.ID; } }

        /// <summary>
        /// An element counts as enabled exactly when it has a collector.
        /// </summary>
        [DataContractPropertyBinding("Enabled")]
        bool _Enabled { get { return Collector != null; } }


        [DataContractPropertyBinding("MonitoringGroup")]
        private string _MonitoringGroup
        {
            get { return MonitoringGroup != null ? MonitoringGroup.Name : string.Empty; }
            set
            {
                // The group is looked up by name in the working state.
                MonitoringGroup = WorkingState.MonitoringGroups.GetMonitoringGroup(value);
            }
        }

        [DataContractPropertyBinding("CollectorGuid")]
        private string _CollectorGuid
        {
            get { return Collector != null ? Collector.Guid : string.Empty; }
            set
            {
                // A GUID only switches an element that already has a collector. When there is
                // none, _Enabled is false and the assignment of null is a no-op.
                if (string.IsNullOrEmpty(value) || !_Enabled)
                    Collector = null;
                else
                    Collector = WorkingState.Collectors.GetCollector(value);
            }
        }

        [DataContractMethodBinding("AssignMonitoringGroup")]
        private void _AssignMonitoringGroup(string monGroupName)
        {
            AssignMonitoringGroup();
        }

        /// <summary>
        /// Throws unless a subclass overrides it.
        /// </summary>
        protected virtual void AssignMonitoringGroup() { throw new NotSupportedException(); }

        [DataContractPropertyBinding("Type")]
        string _Type { get { return DataTypeString.ToString(GetDataType()); } }

        /// <summary>
        /// Layout: [0] workflow total, [1] object count, [2..7] type-specific. Clusters fill 2–3,
        /// hosts 2–7 with slot 3 fixed at 0, and datastore containers 2–4.
        /// </summary>
        [DataContractPropertyBinding("Counters")]
        int[] _Counters
        {
            get
            {
                // Callers receive the shared buffer itself, so a later read overwrites values a
                // caller still holds.
                var countersArray = CountersArray;
                countersArray[0] = WorkflowTotal;
                countersArray[1] = ObjectCount;
                
                // Other data types leave slots 2–7 as they were.
                switch (GetDataType())
                {
                    case DataType.Cluster:
                        countersArray[2] = SchemaV1.Cluster.Attributes.ResourcePools.Get(this);
                        countersArray[3] = SchemaV1.Cluster.Attributes.VirtualApps.Get(this);
                        break;

                    case DataType.Host :
                        countersArray[2] = SchemaV1.Host.Attributes.NumCpuPackages.Get(this);
                        countersArray[3] = 0; //no longer used
                        countersArray[4] = SchemaV1.Host.Attributes.Nets.Get(this);
                        countersArray[5] = SchemaV1.Host.Attributes.Vswitch.Get(this);
                        countersArray[6] = SchemaV1.Host.Attributes.BusAdapters.Get(this);
                        countersArray[7] = SchemaV1.Host.Attributes.VmCount.Get(this);
                        break;

                     case DataType.DatastoreContainer :
                        countersArray[2] = SchemaV1.DatastoreInfo.Attributes.DatastoreCount.Get(this);
                        countersArray[3] = SchemaV1.DatastoreInfo.Attributes.DistrVSwitchCount.Get(this);
                        countersArray[4] = SchemaV1.DatastoreInfo.Attributes.StoragePodCount.Get(this);
                        break;
                }
                return countersArray;
            }
        }

        [DataContractPropertyBinding("Flags")]
        int _Flags { get { return GetFlags(); } }
        
        /// <summary>
        /// No flags by default; subclasses override this.
        /// </summary>
        protected virtual int GetFlags() { return 0; }

        #endregion
    }

    /// <summary>
    /// One per target: it groups datastore, distributed-switch and datastore-cluster counts under a
    /// fixed ID and name taken from SchemaV1.
    /// </summary>
    public sealed class DatastoreContainer : TopologyElement, IBusinessView, ISocketBasedLicensedObject, IWorkflowCount
    {
        public override string ID { get { return SchemaV1.DatastoreInfo.ID; } }
        public override string Name
        {
            get { return SchemaV1.DatastoreInfo.DisplayName; }
            // The display name is fixed, so renaming throws.
            set { throw new NotSupportedException(); }
        }

        public override DataType GetDataType()
        {
            return DataType.DatastoreContainer;
        }

        /// <summary>
        /// Only the setter is overridden; reads use the base getter.
        /// </summary>
        public override Collector Collector
        {
            set
            {
                // Clearing always goes through to the base setter.
                if (value == null)
                {
                    base.Collector = value;
                    return;
                }

                // A non-null collector is dropped silently while the target is disabled.
                if (Target.Enabled)
                    base.Collector = value;
            }
        }

        public  override int WorkflowTotal
        {
            get
            {
                // The sum runs over the three weights listed in DatastoreInfoMeta.WorkflowPartial.
                var attrs = SchemaV1.DatastoreInfo.WorkflowPartial;;
                var result = 0;
                for(int i = 0; i < attrs.Length; i++)
                    result += attrs[i].GetWeight(this); 

                return result;
            }
        }

        public int DatastoreCount { get { return SchemaV1.DatastoreInfo.Attributes.DatastoreCount.Get(this); } }
        public int StoragePodCount { get { return SchemaV1.DatastoreInfo.Attributes.StoragePodCount.Get(this); } }
        public int DistrVSwitchCount { get { return SchemaV1.DatastoreInfo.Attributes.DistrVSwitchCount.Get(this); } }

        /// <summary>
        /// Checked and Monitored both mean "has a collector", which drives the parent's
        /// HasCheckedChildren and the collector cascade.
        /// </summary>
        public bool Checked { get { return Collector != null; } }

        /// <summary>
        /// Never split, so a collector change always reaches checked children.
        /// </summary>
        public bool Split { get { return false; } }

        public bool IsSplit(bool splitEnabled) { return false; }

        public bool Monitored { get { return Checked; } }

        /// <summary>
        /// Plain sum of the three attribute counts, without weights.
        /// </summary>
        public override int ObjectCount { get { return this.DatastoreCount + this.StoragePodCount + this.DistrVSwitchCount; } }

        public string Path
        {
            // Example: host "vc01" gives "vc01/Datastores". The parent must be a
            // TopologyContainer, or the cast throws InvalidCastException.
            get { return string.Format("{0}/{1}", ((TopologyContainer)Parent).Topology.Target.ConnectionSettings.Host, Name); }
        }

        public string LicensingObjectName { get { return ID; } }
        /// <summary>
        /// Contributes no sockets to licensing.
        /// </summary>
        public int Sockets { get { return 0; } }
    }

    public sealed class SchemaV1
    {
        /// <summary>
        /// Private constructor: only the static metadata instances below exist.
        /// </summary>
        private SchemaV1() {}

        public static readonly DatastoreInfoMeta DatastoreInfo = new DatastoreInfoMeta();
        public sealed class DatastoreInfoMeta
        {
            public readonly string ID = "DatastoreContainer";
            public readonly string DisplayName = "Datastores";
            public readonly DatastoreInfoMeta.AttributesMeta Attributes = new DatastoreInfoMeta.AttributesMeta();
            internal readonly ITopoWeight<DatastoreContainer>[] WorkflowPartial;
         
            /// <summary>
            /// Field initializers run before this body, so Attributes is already built when
            /// WorkflowPartial references its members.
            /// </summary>
            internal DatastoreInfoMeta()
            {
                WorkflowPartial = new ITopoWeight<DatastoreContainer>[]
                {
                    this.Attributes.DatastoreCount,
                    this.Attributes.DistrVSwitchCount,
                    this.Attributes.StoragePodCount,
                };
            }
           
            public sealed class AttributesMeta
            {
                public readonly WeightMetaAttribute<DatastoreContainer> DatastoreCount = new WeightMetaAttribute<DatastoreContainer>("DatastoreCount", 28);
                public readonly WeightMetaAttribute<DatastoreContainer> DistrVSwitchCount = new WeightMetaAttribute<DatastoreContainer>("DistrVSwitchCount", 1);
                /// <summary>
                /// The field name differs from the stored key: this count is read from the
                /// attribute named "DatastoreClustersCount".
                /// </summary>
                public readonly WeightMetaAttribute<DatastoreContainer> StoragePodCount = new WeightMetaAttribute<DatastoreContainer>("DatastoreClustersCount", 13);

                internal AttributesMeta() {}
            }
        }

        public static readonly ClusterMeta Cluster = new ClusterMeta();
        public sealed class ClusterMeta
        {
            public readonly ClusterMeta.AttributesMeta Attributes = new ClusterMeta.AttributesMeta();
            /// <summary>
            /// Listed first in WorkflowPartial, so the cluster contributes its own weight alongside
            /// its resource pools and virtual apps.
            /// </summary>
            internal readonly WeightTopoItSelf<Cluster> WeightClusterItSelf  = new WeightTopoItSelf<Cluster>(145); 
            internal readonly ITopoWeight<Cluster>[] WorkflowPartial;
            
            internal ClusterMeta()
            {
                WorkflowPartial = new ITopoWeight<Cluster>[]
                {
                    this.WeightClusterItSelf,
                    this.Attributes.ResourcePools,
                    this.Attributes.VirtualApps,
                };
            }

            public sealed class AttributesMeta
            {
                public readonly WeightMetaAttribute<Cluster> ResourcePools = new WeightMetaAttribute<Cluster>("ResourcePools", 13);
                public readonly WeightMetaAttribute<Cluster> VirtualApps = new WeightMetaAttribute<Cluster>("VirtualApps", 13);

                internal AttributesMeta() {}
            }
        }

        public static readonly HostMeta Host = new HostMeta();
        public sealed class HostMeta
        {
            public readonly HostMeta.AttributesMeta Attributes = new HostMeta.AttributesMeta();
            internal readonly WeightTopoItSelf<Host> WeighthostItSelf =  new WeightTopoItSelf<Host>(107);
            internal readonly ITopoWeight<Host>[] WorkflowPartial;
            internal readonly MetaAttribute[] SshAttribytes;
         
            internal HostMeta()
            {
                WorkflowPartial = new ITopoWeight<Host>[]
                {
                    this.WeighthostItSelf,
                    this.Attributes.Nets,
                    this.Attributes.VmCount,
                    this.Attributes.Vswitch,
                    this.Attributes.BusAdapters,
                };

                // Groups the three SSH attributes so they can be handled together.
                SshAttribytes = new MetaAttribute[] 
                { 
                    Attributes.SshUser,
                    Attributes.SshPasw,
                    Attributes.SshPort,
                };
            }

            public sealed class AttributesMeta
            {
                public readonly WeightMetaAttribute<Host> Nets = new WeightMetaAttribute<Host>("Nets", 3);
                public readonly WeightMetaAttribute<Host> Vswitch = new WeightMetaAttribute<Host>("Vswitch", 1);
                public readonly WeightMetaAttribute<Host> VmCount = new WeightMetaAttribute<Host>("VMsCount", 56);
                public readonly WeightMetaAttribute<Host> BusAdapters = new WeightMetaAttribute<Host>("BusAdapters", 6);
                public readonly GenericMetaAttribute<int> NumCpuPackages = new GenericMetaAttribute<int>("NumCpuPackages");
                public readonly GenericMetaAttribute<string[]> VmIdList = new GenericMetaAttribute<string[]>("VMsList");
                public readonly GenericMetaAttribute<string> SshUser = new GenericMetaAttribute<string>("SshUser");
                public readonly GenericMetaAttribute<string> SshPasw = new GenericMetaAttribute<string>("SshPasw");
                public readonly GenericMetaAttribute<int> SshPort = new GenericMetaAttribute<int>("SshPort");

                internal AttributesMeta() {}
            }
            
        }

    }
}
