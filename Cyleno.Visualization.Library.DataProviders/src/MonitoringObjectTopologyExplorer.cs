/*
 * Builds a TopologyNode tree by repeatedly following related objects from a start object, down to
 * a depth limited by m_levels. m_levels is shared state: it holds the remaining depth for the
 * traversal in progress, is lowered before each child and is restored afterwards.
 */
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Monitoring;

namespace Cyleno.Visualization.Library.DataProviders
{
		internal class MonitoringObjectTopologyExplorer
		{
				private int m_levels;

				public MonitoringObjectTopologyExplorer(int levels)
				{
						// A negative level count means no limit and is stored as int.MaxValue.
						if (levels < 0) m_levels = int.MaxValue;
						else m_levels = levels;
				}

				public TopologyNode GetTopology(MonitoringObject targetEntity, TraversalDepth traversalDepth = TraversalDepth.OneLevel)
				{
						return RecursiveGetRelatedObjects(null, targetEntity, traversalDepth);
				}

				private TopologyNode RecursiveGetRelatedObjects(TopologyNode parent, MonitoringObject targetEntity, TraversalDepth traversalDepth)
				{
						// With levels 1, the root is built at 1 and its children at 0, while
						// grandchildren see -1 and return null, giving two levels. With levels 0,
						// only the root is built.
						if (m_levels >= 0)
						{
								var currentNode = new TopologyNode(parent, targetEntity);
								var relObjs = targetEntity.GetRelatedObjects<MonitoringObject>(traversalDepth);

								for (int i = 0; i < relObjs.Count; i++)
								{
										m_levels--;
										// The returned child is not used; the current node reaches
										// the child through the parent argument of its
										// constructor.
										RecursiveGetRelatedObjects(currentNode, relObjs[i], traversalDepth);
										m_levels++;
								}

								return currentNode;
						}
						return null;
				}
		}
}
