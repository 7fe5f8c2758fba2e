/*
 * Turns a TopologyNode tree into one flat collection of diagram node and edge data objects.
 * BuildDiagramData hands this visitor to the node's Accept. The VisitNode callback appends a
 * diagram node for the tree node it gets, and TerminateNode appends an edge from the parent for
 * each non-root node. Both lists keep their contents across calls, so a second call on the same
 * visitor also returns the items gathered earlier.
 */
using System.Collections.Generic;
using Cyleno.Dev.ADT.AbstractTree;
using Cyleno.MP.Toolkit;
using Cyleno.Visualization.Library.Common.SCOM;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Monitoring;
using Microsoft.EnterpriseManagement.Presentation.DataAccess;
using Microsoft.EnterpriseManagement.Presentation.DataProviders;

namespace Cyleno.Visualization.Library.DataProviders
{
		internal class TopologyVisitor : IGNodeVisitor<TopologyNode>
		{
				private const string NodeXsd = @"xsd://Microsoft.SystemCenter.Visualization.Library!Microsoft.SystemCenter.Visualization.DataProvider/Node";
				private const string EdgeXsd = @"xsd://Microsoft.SystemCenter.Visualization.Library!Microsoft.SystemCenter.Visualization.DataProvider/Edge";
				private const string HealthStateTypeXsd = @"xsd://Microsoft.SystemCenter.Visualization.Library!Microsoft.SystemCenter.Visualization.OperationalDataTypes/HealthStateType";
				private readonly IDataModel DataModel;
				private List<IDataObject> m_diagramNodes;
				private List<IDataObject> m_diagramEdges;

				public TopologyVisitor(IDataModel dataModel)
				{
						DataModel = dataModel;
						m_diagramNodes = new List<IDataObject>();
						m_diagramEdges = new List<IDataObject>();
				}

				/// <summary>
				/// All diagram nodes are added before any edge.
				/// </summary>
				public IDataObjectCollection BuildDiagramData(TopologyNode node)
				{
						node.Accept(this);
						var result = DataModel.CreateCollection();
						for (int i = 0; i < m_diagramNodes.Count; i++)
								result.Add(m_diagramNodes[i]);
						for (int i = 0; i < m_diagramEdges.Count; i++)
								result.Add(m_diagramEdges[i]);
						return result;
				}

				/// <summary>
				/// Each diagram node carries the object Id and whether it is the root. Its nested
				/// DiagramData is typed by the object's class and holds the display name, the
				/// health state and an image.
				/// </summary>
				public void VisitNode(TopologyNode node)
				{
						m_diagramNodes.Add(DataModelRocks.BuildDataObject(DataModel, NodeXsd, c =>
						{
								c.Prop("Id", node.MonitoringObject.Id.ToString());
								c.Prop("IsPivot", node.IsRootNode);
								c.Prop("DiagramData", DataModelRocks.BuildDataObject(DataModel, FormatDiagramDataType(node), (DataObjectConstructor __) =>
								{
										__.Prop("Id", node.MonitoringObject.Id.ToString());
										__.Prop("DisplayName", node.MonitoringObject.DisplayName);
										__.Prop("State", DataModelRocks.BuildDataObject(DataModel, HealthStateTypeXsd, st =>
										{
												// The health state is stored both as its integer
												// value and as its enum name.
												st.Prop("Value", (int)node.MonitoringObject.HealthState);
												st.Prop("DisplayName", node.MonitoringObject.HealthState.ToString());
										}));
										// The image bytes found for the node's class are converted
										// to a binary image data object.
										var sr = DataProvidersCommon.ImageToBinaryImage(DataModel, GetImageForNode(node));
										__.Prop("Image", sr);
								}));
						}));
				}

				/// <summary>
				/// Every non-root node adds one edge from its parent to itself, with IsParentChild
				/// set to false. The edge's DiagramData carries the parent's Id together with this
				/// node's health state.
				/// </summary>
				public void TerminateNode(TopologyNode node)
				{
						if (!node.IsRootNode)
						{
								var parentId = node.Parent.MonitoringObject.Id.ToString();

								m_diagramEdges.Add(DataModelRocks.BuildDataObject(DataModel, EdgeXsd, c =>
								{
										// A new random Id is made for each edge, so building the
										// same tree twice gives different edge Ids.
										c.Prop("Id", System.Guid.NewGuid().ToString());
										c.Prop("SourceNodeId", parentId);
										c.Prop("TargetNodeId", node.MonitoringObject.Id.ToString());
										c.Prop("IsParentChild", false);
										c.Prop("DiagramData", DataModelRocks.BuildDataObject(DataModel, SCOMMPConstants.SystemEntity, __ =>
										{
												__.Prop("Id", parentId);
												__.Prop("State", DataModelRocks.BuildDataObject(DataModel, HealthStateTypeXsd, st =>
												{
														st.Prop("Value", (int)node.MonitoringObject.HealthState);
														st.Prop("DisplayName", node.MonitoringObject.HealthState.ToString());
												}));
										}));
								}));
						}
				}

				private string FormatDiagramDataType(TopologyNode node)
				{
						ManagementPackClass diagramDataType = node.MonitoringObject.GetLeastDerivedNonAbstractClass();
						return string.Format(@"mpinstance://{0}!{1}", diagramDataType.GetManagementPack().Name, diagramDataType.Name);
				}

				private byte[] GetImageForNode(TopologyNode node)
				{
						// This fixed GUID is passed unchanged to every GetImageBytes call below.
						var GuidDefaultManagementPackImage = new System.Guid(@"47097D01-8A52-D4E7-C34B-10AFE5400796");

						var currentManagementPackClass = node.MonitoringObject.GetLeastDerivedNonAbstractClass();
						byte[] rBuffer = null;
						// The search starts at the least derived non-abstract class and moves to
						// its base while no image is found. It ends when bytes are found or the
						// base lookup gives null, in which case the result is null.
						do
						{
								rBuffer = DataProvidersCommon.GetImageBytes(node.MonitoringObject.ManagementGroup, currentManagementPackClass, GuidDefaultManagementPackImage, false, null);
								if (rBuffer == null)
										currentManagementPackClass = currentManagementPackClass.Base.GetElement();
								else
										currentManagementPackClass = null;
						} while (null != currentManagementPackClass);
						return rBuffer;
				}
		}
}
