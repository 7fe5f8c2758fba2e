/*
 * Loads all topology-node rows of one target and rebuilds them into a Topology tree, then attaches
 * each node's attributes. DbTopologyConverter feeds the rows into a FlowGraphConstructor, links
 * each row to its parent by ParentID under an artificial null root, builds the graph and lets a
 * Factory create the typed elements. The Factory maps the null root to the topology's existing
 * container, so the new elements are created under it, and it resolves monitoring groups through
 * the repository's resolver. UpdateDbEntry writes an element back to a row.
 */
using System;
using System.Data;
using Cyleno.EMS.Common.GenericFlowGraph;
using Cyleno.EMS.Common.Utils;
using Cyleno.EMS.Core.Data.Model;

namespace Cyleno.EMS.Core.Data.Repository
{
    class TopologyRepository : RepositoryBase<TopologyElement>
    {
        private IDependencyResolver<MonitoringGroup> m_monGroupDependency;

        public TopologyRepository(IDbContext context, IDependencyResolver<MonitoringGroup> monGroupResolver) 
            : base(context)
        {
            m_monGroupDependency = monGroupResolver;
        }

        /// <summary>
        /// Without a resolver, a new MonitoringGroupRepository over the same context is used.
        /// </summary>
        public TopologyRepository(IDbContext context)
            : this(context, new MonitoringGroupRepository(context))
        {
        }

        protected override DataTable GetTable()
        {
            return this.Context.DataSet.TopologyNode;
        }

        protected override System.Collections.Generic.List<TopologyElement> GetAllInternal()
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// With no rows for the target, an empty new Topology is returned without attribute
        /// lookups.
        /// </summary>
        public Topology GetByTargetId(int targetId)
        {
            var dbtopology = this.Select(string.Format("Target_ID = '{0}'", targetId));
            var topology = new Topology();
            if (dbtopology != null && dbtopology.Length > 0)
            {
                topology = new DbTopologyConverter(dbtopology, topology, m_monGroupDependency).Convert();
                // The container's DbId is taken from the id of the first selected row.
                topology.Container.DbId = GetRowID(dbtopology[0]);

                // read attributes
                var attReader = new TopologyAttributeRepository(this.Context);

                // Attributes are loaded per node by DbId and given their owner node before being
                // added to it.
                foreach (var node in topology.GetTopologyElements(true))
                {
                    foreach (var att in attReader.GetAttributesByNodeId(node.DbId))
                    {
                        att.OwnerNode = node;
                        node.Attributes.Add(att);
                    }
                }
            }

            return topology;
        }

        protected override void UpdateDbEntry(DataRow row, TopologyElement entity)
        {
            row["VI_ID"] = entity.ID;
            row["Name"] = entity.Name;
            row["Target_ID"] = entity.TargetID;
            // The type name written here is parsed back by Factory.CreateNode, which builds only
            // Host, Cluster and DatastoreContainer elements.
            row["Type"] = entity.GetDataType().GetName();
            row["ParentID"] = entity.ParentID;
            row["MonitoringGroup_ID"] = entity.MonitoringGroup == null ? (object)System.DBNull.Value : (object)entity.MonitoringGroup.DbId;
            row["Collector_ID"] = entity.CollectorDbId.HasValue ? entity.CollectorDbId : (object)System.DBNull.Value;
        }
    }

    /// <summary>
    /// Turns one target's node rows into elements of the given topology, filling its container in
    /// place.
    /// </summary>
    sealed class DbTopologyConverter
    {
        DataRow[] m_topologyData;
        Topology m_outTopology;

        IDependencyResolver<MonitoringGroup> m_monGroupDependncy;

        public DbTopologyConverter(DataRow[] data, Topology topology, IDependencyResolver<MonitoringGroup> monGroupDependncy)
        {
            m_topologyData = data;
            m_outTopology = topology;
            m_monGroupDependncy = monGroupDependncy;
        }

        /// <summary>
        /// Returns the same Topology object passed to the constructor.
        /// </summary>
        public Topology Convert()
        {
            //
            // TestGraph flow
            //
            FlowGraphConstructor<DataRow, TopologyElement> testGraph = new FlowGraphConstructor<DataRow, TopologyElement>();

            //
            // Populate nodes
            //
            foreach (var topoElementRow in m_topologyData)
            {
                testGraph.AddGraphItem(topoElementRow);
            }
            // This item, whose Data is null, is made the graph root just below.
            testGraph.AddGraphItem(null); //artificial "null-node" for root element

            //
            // Define relations
            //
            var nodes = testGraph.GetItems();
            // null-node artificial is the graph root
            testGraph.SetGraphRoot(
                testGraph.Find(
                delegate(FlowGraphConstructor<DataRow, TopologyElement>.FlowGraphItem item)
                {
                    return item.Data == null;
                })
            );

            foreach (var item in nodes)
            {
                if (item.Data != null)
                {
                    // A ParentID above -1 names the ID of another row; otherwise the row is added
                    // with the one-argument relation call, the form used for top-level rows.
                    var parentRef = (int)item.Data["ParentID"];
                    if (parentRef > -1)
                    {
                        var parent = testGraph.Find(
                                            delegate(FlowGraphConstructor<DataRow, TopologyElement>.FlowGraphItem flowGraphItem)
                                            {
                                                if ((int)flowGraphItem.Data["ID"] == parentRef)
                                                    return true;
                                                return false;
                                            });
                        testGraph.AddGraphCompositionRelation(parent, item);
                    }
                    else
                    {
                        testGraph.AddGraphCompositionRelation(item);
                    }
                }
            }

            //
            // Build graph
            //
            var reader = testGraph.Build();

            //
            // Construct topology
            //
            var p = new FlowGraphConstructor<DataRow, TopologyElement>.FlowGraphBuilder(reader);
            p.Perform( new Factory(m_outTopology.Container, m_monGroupDependncy) );

            return m_outTopology;
        }

        sealed class Factory : FlowGraphConstructor<DataRow, TopologyElement>.IGraphFactory
        {
            TopologyElement m_root;
            IDependencyResolver<MonitoringGroup> m_monGroupDependncy;

            public Factory(TopologyElement root, IDependencyResolver<MonitoringGroup> monGroupDependncy)
            {
                m_root = root;
                m_monGroupDependncy = monGroupDependncy;
            }

            /// <summary>
            /// The root item is mapped to the topology's existing container instead of a new
            /// element.
            /// </summary>
            public TopologyElement CreateNode(DataRow item)
            {
                //root
                return m_root;
            }

            /// <summary>
            /// Creates a child of the given parent from the row's Type column, then copies its
            /// database id, monitoring group and collector id onto it.
            /// </summary>
            public TopologyElement CreateNode(DataRow item, TopologyElement parent)
            {
                var typeName = (string)item["Type"];
                var typeValue = EnumExt.Parse<DataType>(typeName);

                TopologyElement element = null;

                // Host and Cluster take their VI_ID and Name from the row, DatastoreContainer
                // takes neither, and any other type throws InvalidOperationException.
                switch (typeValue)
                {
                    case DataType.Host:
                        element = parent.CreateHost((string)item["VI_ID"], (string)item["Name"]);
                        break;

                    case DataType.Cluster:
                        element = parent.CreateCluster((string)item["VI_ID"], (string)item["Name"]);
                        break;

                    case DataType.DatastoreContainer:
                        element = parent.CreateDatastoreContainer();
                        break;

                    default:
                        throw new System.InvalidOperationException();
                }


                element.DbId = (int)item["ID"];
                // MonitoringGroup_ID and Collector_ID may be DBNull, which maps to null for both.
                element.MonitoringGroup = item.IsNull("MonitoringGroup_ID") ? null : m_monGroupDependncy.Resolve((int)item["MonitoringGroup_ID"]);
                element.CollectorDbId = item.IsNull("Collector_ID") ? (int?)null : (int)item["Collector_ID"];

                return element;
            }
        }
    }
}
