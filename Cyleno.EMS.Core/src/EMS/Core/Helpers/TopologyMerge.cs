/*
 * Merges one topology element tree into another by comparing nodes and their attributes. Nodes
 * match when their ID and data type are both equal. TopologyMerge maps each node status from the
 * base comparison to an action: copy a subtree, remove a node, or update attributes.
 * AttrUpdateImpl changes the left node's attributes to match the right node's, and TopologyCopy
 * rebuilds copied nodes by data type.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Cyleno.EMS.Common.ADT;
using Cyleno.EMS.Common.ADT.Tools;
using Cyleno.EMS.Common.Utils;
using Cyleno.EMS.Core.Data.Model;

namespace Cyleno.EMS.Core.Helpers
{
    internal class TopologyMerge : FullComare<TopologyElement>
    {
        public TopologyMerge(TopologyElement left, TopologyElement right) : base(left, right) {}

        public void Merge() => DoCompare();

        /// <summary>
        /// Matching requires the same ID and the same data type, so a cluster and a host sharing an
        /// ID count as different nodes.
        /// </summary>
        protected override bool IsEquals(TopologyElement leftnode, TopologyElement rightnode)
            => string.Equals(leftnode.ID, rightnode.ID) && leftnode.GetDataType() == rightnode.GetDataType();

        protected override void NodeCompareProcess(
            TopologyElement left, TopologyElement right, NodeCompareStatus nodeStatus)
        {
            switch (nodeStatus)
            {
                // TopologyCopy takes left as the destination parent and right as the node to
                // clone.
                case NodeCompareStatus.Add:    new TopologyCopy(left, right).Copy();  return;
                case NodeCompareStatus.Remove: right.Remove();                   return;
                case NodeCompareStatus.Exists: new AttrUpdateImpl(left, right).Update(); return;
                default: throw new InvalidOperationException(nodeStatus.GetName());
            }
        }

        class AttrUpdateImpl : AttributeCompareHelper<TopologyElement>
        {
            TopologyElement leftNode;
            TopologyElement rightNode;

            /// <summary>
            /// ToArray snapshots both attribute sets, so the comparison runs over fixed arrays
            /// while AttrCompareProcess edits the live collection on leftNode.
            /// </summary>
            public AttrUpdateImpl(TopologyElement left, TopologyElement right)
                : base(left.Attributes.ToArray(), right.Attributes.ToArray())
            {
                leftNode  = left; rightNode = right;
            }

            public void Update() => DoCompare();

            protected override void AttrCompareProcess(
                NodeAttribute<TopologyElement> lAttr,
                NodeAttribute<TopologyElement> rAttr,
                AttributeStatus status)
            {
                switch (status)
                {
                    // Updates and additions always take the right node's value and are written
                    // into leftNode.
                    case AttributeStatus.Update: leftNode.Attributes[lAttr.Name] = rAttr.Value; return;
                    case AttributeStatus.Add:    
                        leftNode.Attributes.Add(rAttr.Name, (object)rAttr.Value); 
                    return;
                    // A left attribute in this status is removed unless its name matches one of
                    // SchemaV1.Host.SshAttribytes by ordinal comparison, so those names stay on
                    // the node.
                    case AttributeStatus.None:
                        var SshAttribytes = SchemaV1.Host.SshAttribytes;
                        if (!Array.Exists(SshAttribytes, attr => attr.Name.Equals(lAttr.Name, StringComparison.Ordinal)))
                        {
                            ((Collection<NodeAttribute<TopologyElement>>)leftNode.Attributes).Remove(lAttr);
                        }
                    return;
                    default: throw new InvalidOperationException(status.GetName());
                }
            }

            protected override bool IsAttrValueEqual(
                NodeAttribute<TopologyElement> lAttr,
                NodeAttribute<TopologyElement> rAttr)
            {
                // Two ints are compared numerically; any other pair is compared by ToString, so an
                // int 5 and a string "5" count as equal.
                if(lAttr.Value.GetType() == typeof(int) && rAttr.Value.GetType() == typeof(int))
                    return (int)lAttr.Value == (int)rAttr.Value;
                else return string.Equals(lAttr.Value.ToString(), rAttr.Value.ToString());
            }
        }
    }

    internal class TopologyCopy : CopyNodeBase<TopologyElement>
    {
        public TopologyCopy(TopologyElement parentDest, TopologyElement nodeToCopy)
            : base(parentDest, nodeToCopy) {}

        protected override TopologyElement CopyNode(TopologyElement parentNode, TopologyElement nodeToClone)
        {
            TopologyElement newElement = null;
            // Clusters and hosts are recreated with the source ID and Name, datastore containers
            // without them, and any other data type throws.
            if (nodeToClone.GetDataType() == DataType.Cluster)
                newElement = parentNode.CreateCluster(nodeToClone.ID, nodeToClone.Name);
            else if (nodeToClone.GetDataType() == DataType.Host)
                newElement = parentNode.CreateHost(nodeToClone.ID, nodeToClone.Name);
            else if (nodeToClone.GetDataType() == DataType.DatastoreContainer)
                newElement = parentNode.CreateDatastoreContainer();
            else throw new InvalidOperationException(nodeToClone.GetDataType().GetName());

            if (newElement != null)
                nodeToClone.Attributes.CopyTo(newElement.Attributes);
            return newElement;
        }
    }
}
