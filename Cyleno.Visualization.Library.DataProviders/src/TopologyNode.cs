/*
 * A tree node that pairs a monitoring object with its place in a topology; the explorer creates
 * these nodes and TopologyVisitor reads them.
 */
using System.Collections.Generic;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Monitoring;
using Cyleno.Dev.ADT.AbstractTree;

namespace Cyleno.Visualization.Library.DataProviders
{
		public sealed class TopologyNode : GNode<TopologyNode>
		{
				public readonly MonitoringObject MonitoringObject;

				public TopologyNode(TopologyNode parent, MonitoringObject monitoringObject)
						: base(parent)
				{
						MonitoringObject = monitoringObject;
				}

				protected override TopologyNode GNodeThis
				{ get { return this; } }

				public TopologyNode Parent
				{
						get { return base.GNodeParent; }
				}

				public bool IsRootNode
				{
						// A node without a parent is the root; the visitor marks it as the pivot
						// and draws no edge into it.
						get { return null == base.GNodeParent; }
				}

				public IEnumerable<TopologyNode> Children
				{ get { return base.GNodeChildren; } }

				public override string ToString()
				{
						// Shows the display name, then " -> ", then the name of the least derived
						// non-abstract class.
						return MonitoringObject.DisplayName + " -> " + MonitoringObject.GetLeastDerivedNonAbstractClass().Name;
				}
		}
}
