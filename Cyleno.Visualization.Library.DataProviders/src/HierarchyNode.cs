/*
 * Wraps a value of type T in a GNode-based tree node and turns the tree into data-model objects of
 * a single HierarchyNode type. The constructor passes each new node to a callback, which is where
 * child nodes are attached. ToHierarchyNodeXSD then walks Children depth-first, converting each
 * node's Data with the supplied converter.
 */
using System.Collections.Generic;
using Microsoft.EnterpriseManagement.Presentation.DataAccess;
using Cyleno.Dev.ADT.AbstractTree;
using Cyleno.MP.Toolkit;

namespace Cyleno.Visualization.Library.DataProviders
{
		public sealed class HierarchyNode<T> : GNode<HierarchyNode<T>>
		{
				public T Data { get; private set; }

				public HierarchyNode(T data, HierarchyNode<T> parent, Func<HierarchyNode<T>, IEnumerable<HierarchyNode<T>>> GetChildrenFunc)
						: base(parent)
				{
						Data = data;
						// Data is set before the callback runs, so the callback can read it. The
						// callback's return value is discarded.
						GetChildrenFunc(this);
				}

				protected override HierarchyNode<T> GNodeThis
				{ get { return this; } }

				public IGNodeCollection<HierarchyNode<T>> Children
				{ get { return base.GNodeChildren; } }

				internal IDataObject ToHierarchyNodeXSD(IDataModel dataModel, Func<T, IDataObject> NodeDataConverter)
				{
						// The type is created only when the model lacks it, so later calls on the
						// same model reuse one definition with the Data and Children properties.
						var hierarchyNodeType = dataModel.Types["xsd://Cyleno.Visualization.Library!DataSourceTypes/HierarchyNode"];
						if (null == hierarchyNodeType)
						{
								hierarchyNodeType = dataModel.Types.Create("xsd://Cyleno.Visualization.Library!DataSourceTypes/HierarchyNode");
								hierarchyNodeType.Properties.Create("Data", typeof(IDataObject));
								hierarchyNodeType.Properties.Create("Children", typeof(IDataObjectCollection));
						}

						var result = dataModel.CreateInstance(hierarchyNodeType);
						result["Data"] = NodeDataConverter(Data);

						// A leaf node gets Children set to null, not an empty collection.
						if (Children.Count > 0)
						{
								var childrenColl = dataModel.CreateCollection("xsd://Cyleno.Visualization.Library!DataSourceTypes/HierarchyNode[]");
								foreach (var ch in Children)
								{
										childrenColl.Add(ch.ToHierarchyNodeXSD(dataModel, NodeDataConverter));
								}
								result["Children"] = childrenColl;
						}
						else result["Children"] = null;
						return result;
				}
		}
}
