using Cyleno.EMS.Common.ADT.Tools;
using Cyleno.EMS.Core.Data.Model;

namespace Cyleno.EMS.Core.Helpers
{
    /// <summary>
    /// Copy and merge of topologies, each step reported to a caller's inspector.
    /// </summary>
    public static class TopologyTools
    {
        /// <summary>
        /// Copies node with its subtree under parent and returns the copy.
        /// </summary>
        public static TopologyElement Copy(TopologyElement parent, TopologyElement node)
        {
            return new TopologyCopy(parent, node).Copy();
        }

        /// <summary>
        /// Compares current with actual and tells the inspector each element of actual that
        /// current lacks (with its parent in current), each element of current that actual lacks,
        /// and each pair found in both; the inspector makes the changes.
        /// </summary>
        public static void InspectMerge(Topology current, Topology actual, IMergeInspector inspector)
        {
            new MergeInspection(current.Container, actual.Container, inspector).Run();
        }

        private sealed class MergeInspection : FullComare<TopologyElement>
        {
            private readonly IMergeInspector m_inspector;

            public MergeInspection(TopologyElement left, TopologyElement right, IMergeInspector inspector)
                : base(left, right)
            {
                m_inspector = inspector;
            }

            public void Run()
            {
                DoCompare();
            }

            protected override void NodeCompareProcess(TopologyElement left, TopologyElement right, NodeCompareStatus nodeStatus)
            {
                switch (nodeStatus)
                {
                    case NodeCompareStatus.Add: m_inspector.ElementAppended(left, right); break;
                    case NodeCompareStatus.Remove: m_inspector.ElementObsolete(right); break;
                    default: m_inspector.ElementAreEqual(left, right); break;
                }
            }
        }
    }
}
