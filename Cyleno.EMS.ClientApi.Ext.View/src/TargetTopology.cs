/*
 * Builds an in-memory tree from the flat list of topology elements returned for a target. The
 * constructor wraps each element in a Node and picks as top level those whose Parent equals
 * "TopologyRoot". It then sorts the top-level nodes into Cluster objects and one Datastores
 * object. Children are not linked up front: a Node scans the whole flat list for elements whose
 * Parent equals its ElementId when Childs is read. Bind hands a new session to every element
 * wrapper.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Cyleno.EMS.ClientAPI;
using Cyleno.EMS.ClientAPI.Framework;


namespace Cyleno.EMS.ClientApi.Ext.View
{
    public interface IClassRepositoryReader<T>
    {
        IList<T> ReadAll();
    }


    /// <summary>
    /// Represents monitored infrastructure topology.
    /// </summary>
    public sealed class TargetTopology
    {
        private const string RootNodeId = "TopologyRoot";

        /// <summary>
        /// The flat list in input order; every child scan walks it.
        /// </summary>
        private IList<Node> m_topology;
        private List<Node> m_topNodeSet;
        private ConnectionSession _session;

        private List<Cluster> _clusters;

        private RalvovelTarget _owner;
        private Datastores _datastores;

        internal TargetTopology(ConnectionSession session, IList<TopologyElementWrapper> topology, RalvovelTarget owner)
        {
            _session = session;
            _owner = owner;

            m_topology = topology.Select(n => { return new Node(n, this); }).ToList();

            m_topNodeSet = new List<Node>();

            for( int i = 0; i < m_topology.Count; ++i )
            {
                // A null Parent compares greater than "TopologyRoot", so such an element is not
                // top level.
                if( RootNodeId.CompareTo(
                    m_topology[i].NodeData.Contract.Parent) == 0 )
                {
                    m_topNodeSet.Add(m_topology[i]);
                }
            }

            // This must follow the loop above, because BuildClusterLevel reads the top-level set
            // through Nodes.
            _clusters = BuildClusterLevel();
        }

        internal void Bind(ConnectionSession session)
        {
            foreach (var node in m_topology)
            {
                node.NodeData.BindToSession(session);
            }
        }

        public System.Collections.ObjectModel.ReadOnlyCollection<Cluster> Clusters
        {
            get { return _clusters.AsReadOnly(); }
        }

        public Datastores Datastores
        {
            get { return _datastores; }
        }


        internal System.Collections.ObjectModel.ReadOnlyCollection<Node> Nodes
        {
            get
            {
                return m_topNodeSet.AsReadOnly();
            }
        }

        internal IList<Node> FlowTopology
        {
            get
            {
                return m_topology;
            }
        }

        private List<Cluster> BuildClusterLevel()
        {
            System.Collections.ObjectModel.ReadOnlyCollection<Node> nodeSet = Nodes;

            // The number of top-level nodes is used as an upper bound on the capacity.
            var result = new List<Cluster>(nodeSet.Count);
            for (int i = 0; i < nodeSet.Count; ++i)
            {
                // Cluster is tested first, so a node matching both types becomes a Cluster.
                if (Cluster.MatchType(nodeSet[i].NodeData) )
                {
                    result.Add(new Cluster(nodeSet[i], _owner));
                }
                else if(Datastores.MatchType(nodeSet[i].NodeData))
                {
                    // When several top-level nodes match, the last one is kept; when none match,
                    // Datastores returns null.
                    _datastores = new Datastores(nodeSet[i], _owner);
                }
            }

            return result;
        }

        /// <summary>
        /// Holds one element wrapper, its owning topology and a child list computed on demand.
        /// </summary>
        internal struct Node
        {
            private int _elementOffset;
            private TargetTopology _owner;
            private TopologyElementWrapper _nodeData;

            private List<Node> _children;

            public Node(TopologyElementWrapper nodedata, TargetTopology owner)
            {
                _elementOffset = 0;
                _nodeData = nodedata;
                _owner = owner;
                _children = null;
            }

            public TopologyElementWrapper NodeData { get { return _nodeData; } }
            public TargetTopology Owner { get { return _owner; } }


            public System.Collections.ObjectModel.ReadOnlyCollection<Node> Childs
            {
                get 
                {
                    if (_children == null)
                    {
                        // The first read computes the children from the owner's full flat list.
                        _children = SelectChilds(_owner.FlowTopology);
                    }
                    return _children.AsReadOnly();
                } 
            }

            public List<Node> SelectChilds(IList<Node> topology)
            {
                var result = new List<Node>();
                // The offset is always 0 here, so the scan starts at index 0 and checks every
                // element.
                for (int i = _elementOffset; i < topology.Count; ++i)
                {
                    // string.Compare treats two nulls as equal, so an element with a null Parent
                    // matches a node with a null ElementId; matches keep flat-list order.
                    if (string.Compare(topology[i].NodeData.Contract.Parent, _nodeData.Contract.ElementId) == 0)
                    {
                        result.Add(topology[i]);
                    }
                }

                return result;
            }
        }
    }
}
