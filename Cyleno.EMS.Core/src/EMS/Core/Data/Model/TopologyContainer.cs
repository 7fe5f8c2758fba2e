using System;
using System.Collections.Generic;
using System.Linq;
using Cyleno.EMS.Common.ADT;

namespace Cyleno.EMS.Core.Data.Model
{
    /// <summary>
    /// The tree of a target's elements under one container, with a table of the elements by ID.
    /// </summary>
    public sealed class Topology
    {
        private readonly Dictionary<string, TopologyElement> m_elements = new Dictionary<string, TopologyElement>();

        public Topology()
        {
            Container = new TopologyContainer(this);
        }

        public TopologyContainer Container { get; private set; }

        public Target Target { get; internal set; }

        /// <summary>
        /// Every element below the container, by ID; kept by TopologyElement.Add and Remove.
        /// </summary>
        public Dictionary<string, TopologyElement> TopoElementsTable
        {
            get { return m_elements; }
        }

        /// <summary>
        /// The elements below the container: all of them, or only its direct children.
        /// </summary>
        public List<TopologyElement> GetTopologyElements(bool recursive)
        {
            return recursive
                ? GetTopologyElements(TopologyFilter.Builtin.EnumerateAllExceptContainer)
                : Container.Children.ToList();
        }

        public List<TopologyElement> GetTopologyElements(IFilter filter)
        {
            return BaseTreeTraversal<TopologyElement>.Traverse(Container).Where(filter.Accept).ToList();
        }

        /// <summary>
        /// The container and every element below it.
        /// </summary>
        public List<TopologyElement> GetAllTopologyElements()
        {
            return BaseTreeTraversal<TopologyElement>.Traverse(Container).ToList();
        }

        public IEnumerable<TopologyElement> Traverse(BaseTreeTraversal<TopologyElement>.TraversalStrategy strategy)
        {
            return BaseTreeTraversal<TopologyElement>.Traverse(Container, strategy);
        }
    }

    /// <summary>
    /// Root of a topology; it stands for the target and is not stored.
    /// </summary>
    public sealed class TopologyContainer : TopologyElement
    {
        internal TopologyContainer(Topology topology)
        {
            Topology = topology;
        }

        public Topology Topology { get; private set; }

        public override string ID
        {
            get { return "TopologyRoot"; }
        }

        public override string Name
        {
            get { return Topology.Target == null ? ID : Topology.Target.ConnectionSettings.Host; }
            set { throw new NotSupportedException(); }
        }

        public override DataType GetDataType()
        {
            return DataType.Container;
        }

        public override int ObjectCount
        {
            get { return Children.Sum(child => child.ObjectCount); }
        }

        public override int WorkflowTotal
        {
            get { return Children.Sum(child => child.WorkflowTotal); }
        }

        internal override int ParentID
        {
            get { return -1; }
        }

        internal override int TargetID
        {
            get { return Topology.Target == null ? -1 : Topology.Target.DbId; }
        }
    }

    /// <summary>
    /// A stored attribute of a topology element.
    /// </summary>
    public sealed class TopologyAttribute : NodeAttribute<TopologyElement>, Repository.IDataEntity
    {
        private int m_dbid = Repository.EntityBase.UNBOUND_DBID_VALUE;

        public TopologyAttribute(string name, object value)
            : base(name, value)
        {
        }

        public TopologyElement OwnerNode { get; set; }

        internal int TopologyNodeID
        {
            get { return OwnerNode.DbId; }
        }

        public int DbId
        {
            get { return m_dbid; }
            set { m_dbid = value; }
        }

        public bool IsNew()
        {
            return m_dbid == Repository.EntityBase.UNBOUND_DBID_VALUE;
        }
    }

    /// <summary>
    /// Attributes of a topology element; each one made here is a TopologyAttribute of its owner.
    /// </summary>
    public sealed class TopologyAttributes : AttributeCollection<TopologyElement>
    {
        public TopologyAttributes(TopologyElement owner)
            : base(owner)
        {
        }

        protected override NodeAttribute<TopologyElement> CreateAttribute(string name, object value)
        {
            return new TopologyAttribute(name, value) { OwnerNode = Owner };
        }
    }

    /// <summary>
    /// Selects topology elements by a predicate.
    /// </summary>
    public sealed class TopologyFilter : IFilter
    {
        private readonly Func<TopologyElement, bool> m_accept;

        public TopologyFilter(Func<TopologyElement, bool> accept)
        {
            m_accept = accept;
        }

        public bool Accept(TopologyElement element)
        {
            return m_accept(element);
        }

        public static class Builtin
        {
            public static readonly IFilter EnumerateAllExceptContainer =
                new TopologyFilter(el => el.GetDataType() != DataType.Container);
        }
    }
}
