/*
 * Builds a tree of heatmap cells from hierarchy data objects and attaches performance samples to
 * those cells. Create makes a synthetic root that holds an index by id. Every node built beneath
 * it registers under its Id in the nearest ancestor that has such an index, so duplicate ids map
 * to several nodes. ProcessMetrics, called on the root, routes each sample to every node whose Id
 * equals the sample's monitoring object id. It then sets each leaf's Size and Color from the
 * matching samples. HeatmapCellMetric parses a metric description into a rule id, a kind, and
 * whether the "_Total" counter instance is wanted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.EnterpriseManagement.Presentation.DataAccess;
using Cyleno.Dev.ADT.AbstractTree;
using Cyleno.MP.Toolkit;
using Cyleno.MP.Toolkit.Functional;
using Cyleno.Visualization.Library.Common;
using Cyleno.Visualization.Library.Common.SCOM;

namespace Cyleno.Visualization.Library.DataQueries.HeatmapWidget
{
    internal sealed class HeatmapNode
        : GNode<HeatmapNode>
    {
        enum MetricKind
        {
            Size,
            Colour,
        }

        /// <summary>
        /// Maps each key to a list of values kept in insertion order.
        /// </summary>
        sealed class MultiValueDictionary<Key, Value>
            where Key : IComparable
        {
            private Dictionary<Key, List<Value>> _dictMultiMap;
            public MultiValueDictionary()
            {
                _dictMultiMap = new Dictionary<Key, List<Value>>();
            }

            public void Clear()
            {
                _dictMultiMap.Clear();
            }

            public bool TryGetValue(Key key, out List<Value> result)
            {
                result = null;

                List<Value> lbValue;
                if (_dictMultiMap.TryGetValue(key, out lbValue))
                {
                    result = lbValue;
                    return true;
                }
                return false;
            }

            /// <summary>
            /// The first value for a key creates its list; later values are appended.
            /// </summary>
            public void Add(Key key, Value ValueElement)
            {
                List<Value> lbValue;
                if (!_dictMultiMap.TryGetValue(key, out lbValue))
                {
                    lbValue = new List<Value>();
                    lbValue.Add(ValueElement);
                    _dictMultiMap.Add(key, lbValue);
                    return;
                }

                lbValue.Add(ValueElement);
            }
        }

        /// <summary>
        /// MatchFQN skips this many leading characters of EntityType before comparing.
        /// </summary>
        const string MPINSTANCE_PREFIX = "mpinstance://";

        /// <summary>
        /// Set only by the root constructor; ProcessMetrics uses its presence to recognise the
        /// root.
        /// </summary>
        MultiValueDictionary<string, HeatmapNode> m_heatmap;

        /// <summary>
        /// Samples waiting to be resolved. ProcessMetrics fills it, CalculateMetricValues consumes
        /// it, and ResolveMetrics sets it back to null on leaves.
        /// </summary>
        LinkedList<PerformanceDataWrapper> m_metrics;

        /// <summary>
        /// Each constructor attaches itself to its parent, so the new node is discarded here.
        /// InitializeChildNodes recurses into "Children".
        /// </summary>
        public static HeatmapNode Create(IEnumerable<IDataObject> nodes)
        {
            var node = new HeatmapNode();

            foreach (var hierarchyNode in nodes)
            {
                var _ = new HeatmapNode(hierarchyNode, node);
            }

            return node;
        }

        public string Id
        {
            get;
            private set;
        }

        public string DisplayName
        {
            get;
            private set;
        }

        public string EntityType
        {
            get;
            private set;
        }

        public IDataObject DataObject
        {
            get;
            private set;
        }

        HeatmapNode()
            : base(null)
        {
            Id = "HeatmapRoot";
            DisplayName = "Heatmap tree data structure";
            EntityType = string.Empty;
            m_heatmap = new MultiValueDictionary<string, HeatmapNode>();
        }

        /// <summary>
        /// Expects the hierarchy object's "Data" to be a data object carrying "Id" and
        /// "DisplayName". Its "Children" are read for the subtree.
        /// </summary>
        HeatmapNode(IDataObject nodeDataObject, HeatmapNode parent)
            : this(parent, nodeDataObject["Data"] as IDataObject)
        {
            InitializeChildNodes(this, nodeDataObject);
        }

        HeatmapNode(HeatmapNode parent, IDataObject nodeData)
            : base(parent)
        {
            Id = nodeData["Id"].ToString();
            DisplayName = nodeData["DisplayName"].ToString();
            // EntityType is the data object's type name; MatchFQN expects it to start with the
            // instance prefix.
            EntityType = nodeData.Type.Name;

            DataObject = nodeData;
            InitChildNode(parent);
        }

        /// <summary>
        /// Used by NewChild when the id and display name come from the caller rather than the data
        /// object.
        /// </summary>
        HeatmapNode(HeatmapNode parent, string id, string displayName, IDataObject nodeData)
            : base(parent)
        {
            Id = id;
            DisplayName = displayName;
            EntityType = nodeData.Type.Name;

            DataObject = nodeData;
            InitChildNode(parent);
        }

        void InitChildNode(HeatmapNode parent)
        {
            // Walks up to the nearest ancestor with an index; for trees built by Create, that
            // ancestor is the root.
            for (var rootNode = parent; rootNode != null; rootNode = rootNode.Parent)
            {
                if (rootNode.m_heatmap != null)
                {
                    rootNode.m_heatmap.Add(Id, this);
                    break;
                }
            }
        }

        protected override HeatmapNode GNodeThis
        {
            get { return this; }
        }

        public object this[string propertyName]
        {
            get { return DataObject[propertyName]; }
        }

        public HeatmapNode Parent
        {
            get { return GNodeParent; }
        }

        public double? Size { get; set; }
        public double? Color { get; set; }

        public IGNodeCollection<HeatmapNode> ChildNodes
        {
            get { return GNodeChildren; }
        }

        public bool IsLeaf
        {
            get
            {
                return GNodeIsLeaf;
            }
        }

        public int Height
        {
            get { return GNodeHeight; }
        }

        public bool MatchFQN(string managementPackTypeFQN)
        {
            return string.CompareOrdinal(
                    EntityType,
                    MPINSTANCE_PREFIX.Length,
                    managementPackTypeFQN,
                    0,
                    Math.Max(EntityType.Length, managementPackTypeFQN.Length)) == 0;
        }

        public HeatmapNode NewChild(string id, string displayName, IDataObject data)
        {
            return new HeatmapNode(this, id, displayName, data);
        }

        public void Remove(bool removeSubTree)
        {
            // With true, the node leaves together with its descendants. With false, its children
            // move up to its former parent. A node with no parent is left in place. The root's id
            // index is not updated in either case.
            if (removeSubTree)
            {
                GNodeRemove();
                return;
            }

            var parent = GNodeParent;
            if (parent != null)
            {
                GNodeRemove();

                foreach (var heatmapNode in GNodeChildren.ToList())
                {
                    parent.GNodeAdd(heatmapNode.GNodeRemove());
                }
            }
        }

        internal void ProcessMetrics(IEnumerable<PerformanceDataWrapper> perfMetrics, HeatmapCellMetric size,
            HeatmapCellMetric colour)
        {
            // Must be called on the root, because only the root holds the id index.
            if (m_heatmap == null)
                throw new InvalidOperationException("Specified node is not root.");
            if (perfMetrics == null)
                throw new ArgumentNullException("perfMetrics");
            if (size == null)
                throw new ArgumentNullException("size");
            if (colour == null)
                throw new ArgumentNullException("colour");

            foreach (var perfData in perfMetrics)
            {
                List<HeatmapNode> lstHeatmapNode;
                // Matched by comparing MonitoringObjectId.ToString() with node Ids, so the Id
                // strings must use the same format. Samples with unknown ids are ignored.
                if (m_heatmap.TryGetValue(perfData.MonitoringObjectId.ToString(),out lstHeatmapNode))
                {
                    for (int i = 0; i < lstHeatmapNode.Count; ++i)
                    {
                        lstHeatmapNode[i].AttachPerfMetric(perfData);
                    }
                }
            }

            ResolveMetrics(size, colour);
        }

        void ResolveMetrics(HeatmapCellMetric size, HeatmapCellMetric colour)
        {
            // Only leaves receive values; samples attached to inner nodes are left in their lists.
            var leafTreeNodes = this.Traverse(TraversalType.PreOrder).Where(node => node.IsLeaf);

            foreach (var heatmapTreeNode in leafTreeNodes)
            {
                heatmapTreeNode.CalculateMetricValues(size, MetricKind.Size);
                heatmapTreeNode.CalculateMetricValues(colour, MetricKind.Colour);

                // Cleared so that a later ProcessMetrics call starts these leaves with no pending
                // samples.
                heatmapTreeNode.m_metrics = null;
            }
        }

        void CalculateMetricValues(HeatmapCellMetric metricInfo, MetricKind metricKind)
        {
            // Property metrics are not taken from samples, so they leave Size and Color untouched
            // here.
            if (m_metrics != null && !metricInfo.Property)
            {
                var it = m_metrics.First;
                // Walks the linked list by hand so a matched sample can be removed while
                // iterating. Each later match overwrites the earlier one, so the last match wins.
                while (it != null)
                {
                    var tmp = it;
                    it = it.Next;
                    var metric = tmp.Value;
                    if (metricInfo.ElementId == metric.RuleId)
                    {
                        // A total counter accepts any instance name. Otherwise the sample's
                        // instance name must equal the parent's DisplayName, ignoring case. If
                        // size and colour name the same rule, the size pass consumes the matching
                        // samples first.
                        if (metricInfo.TotalPerformanceCounter
                            || String.Equals(metric.InstanceName, Parent.DisplayName,
                                             StringComparison.OrdinalIgnoreCase))
                        {
                            SetMetricValue(metric, metricKind);
                            m_metrics.Remove(tmp);
                        }
                    }
                }
            }
        }

        private void SetMetricValue(PerformanceDataWrapper metric, MetricKind metricKind)
        {
            switch (metricKind)
            {
                case MetricKind.Size:
                    Size = metric.SampledValue;
                    break;
                case MetricKind.Colour:
                    Color = metric.SampledValue;
                    break;
                default:
                    // Reached only with a value cast to MetricKind outside its two members.
                    throw new InvalidOperationException("Unknown MetricKind value, " + ((int)metricKind));
            }
        }

        private void AttachPerfMetric(PerformanceDataWrapper performanceData)
        {
            if (m_metrics == null)
                m_metrics = new LinkedList<PerformanceDataWrapper>();

            m_metrics.AddLast(performanceData);
        }

        private static void InitializeChildNodes(HeatmapNode parent, IDataObject hierarchyNode)
        {
            var childrenNodes = hierarchyNode["Children"] as IDataObjectCollection;
            if (childrenNodes != null)
            {
                foreach (var childDataObject in childrenNodes)
                {
                    var _ = new HeatmapNode(childDataObject, parent);
                }
            }
        }

        public string AsStringDebug
        {
            get
            {
                return new GNodeToStringWriter<HeatmapNode>(this).PrintToString();
            }
        }

        string m_toString;
        public override string ToString()
        {
            // Built once and cached, so later changes to Size or Color do not appear. Example:
            // "Node [Size=12, Color=<NUll>] -> TypeName".
            if(m_toString == null)
            {
                var sb = new StringBuilder();
                sb.Append(DisplayName);

                if (Size != null || Color != null)
                {
                    sb.Append(' ').Append('[')
                        .Append("Size=").Append((object)Size ?? "<NUll>").Append(", ")
                        .Append("Color=").Append((object)Color ?? "<NUll>")
                        .Append(']');
                }

                if(EntityType != null)
                {
                    sb.Append(" -> ").Append(EntityType);
                }

                m_toString = sb.ToString();
            }
            return m_toString;
        }

        public override int GetHashCode()
        {
            // Hashes by Id only. Equals is not overridden, so nodes sharing an Id hash alike but
            // compare by reference.
            return Id.GetHashCode();
        }
    }

    internal sealed class HeatmapCellMetric
    {
        /// <summary>
        /// A counter metric whose name ends with this text is treated as the total instance.
        /// </summary>
        internal const string TotalCounterInstanceName = "_Total";

        public MetricType MetricType
        {
            get;
            private set;
        }
        public Guid ElementId
        {
            get;
            private set;
        }

        public IDataObject OriginalDataObject
        {
            get;
            private set;
        }

        public bool Property
        {
            get
            {
                return MetricType == MetricType.Property;
            }
        }

        public bool TotalPerformanceCounter
        {
            get;
            private set;
        }

        public double? GetPropertyMetricValue(HeatmapNode node)
        {
            var obj = node.DataObject[ElementId.ToString()];
            return obj == null ? (double?) null : Convert.ToDouble(obj);
        }

        public HeatmapCellMetric(IDataObject dataObj)
        {
            OriginalDataObject = dataObj;

            // "TargetElementId" must parse as a Guid, otherwise the Guid constructor throws.
            ElementId = new Guid(dataObj["TargetElementId"].ToString());

            var name = dataObj["MetricType"].ToString();

            // The prefix of "MetricType" decides the kind. Any name that starts with neither
            // prefix throws ArgumentException.
            if (name.StartsWith("Property"))
            {
                MetricType = MetricType.Property;
                TotalPerformanceCounter = false;
            }
            else if (name.StartsWith("Performance Counter"))
            {
                MetricType = MetricType.Counter;
                TotalPerformanceCounter = name.EndsWith(TotalCounterInstanceName);
            }
            else
            {
                throw new ArgumentException();
            }
        }
    }

}
