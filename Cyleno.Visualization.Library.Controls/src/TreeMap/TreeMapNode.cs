namespace Cyleno.Visualization.Library.Controls.TreeMap
{
   using System;
   using System.Collections.Generic;
   using System.Linq;
   using Dev.ADT.AbstractTree;
   using MP.Toolkit.Functional;
   using Microsoft.EnterpriseManagement.Presentation.DataAccess;

   /// <summary>
   /// Represents one element of TreemapControl data.
   /// </summary>
   /// <seealso cref="TreeMapData" />
   internal sealed class TreeMapNode : GNode<TreeMapNode>
   {
      /// <summary>
      /// Last sampled size.
      /// </summary>
      private double _sizeLastSamledValue;

      /// <summary>
      /// Last sampled color.
      /// </summary>
      private double _colorLastSamledValue;

      /// <summary>
      /// Converts the raw data to <see cref="TreeMapData"/>.
      /// </summary>
      /// <param name="nodes">The nodes.</param>
      /// <returns>Raw data as TreeMap.</returns>
      internal static TreeMapData ToTreeMap(IEnumerable<IDataObject> nodes)
      {
         // The sequence is enumerated twice, once here and once by the loop, so it must give the
         // same items both times.
         List<TreeMapNode> rootNodes = new List<TreeMapNode>(nodes.Count());
         // The data object exists before any node so each node, including descendants, can hold a
         // reference to it. Initialize runs only after all roots are added.
         TreeMapData result = new TreeMapData(rootNodes);
         
         foreach (IDataObject nodeObj in nodes)
         {
            rootNodes.Add(new TreeMapNode(result, nodeObj, null));
         }

         result.Initialize();

         return result;
      }

      /// <summary>
      /// Gets the node id.
      /// </summary>
      /// <value>The node id.</value>
      public string NodeId { get; private set; }

      /// <summary>
      /// Gets the title.
      /// </summary>
      /// <value>The title.</value>
      public string Title { get; private set; }
      
      /// <summary>
      /// Gets the raw data (<see cref="IDataObject"/>).
      /// </summary>
      /// <value>The data.</value>
      internal IDataObject Data { get; private set; }

      /// <summary>
      /// Gets the tree map data.
      /// </summary>
      /// <value>The tree map data.</value>
      internal TreeMapData TreeMapData { get; private set; }

      /// <summary>
      /// Initializes a new instance of the <see cref="TreeMapNode" /> class.
      /// </summary>
      /// <param name="treeMapData">The tree map data.</param>
      /// <param name="nodeObj">The node object.</param>
      /// <param name="parent">The parent.</param>
      private TreeMapNode(TreeMapData treeMapData, IDataObject nodeObj, TreeMapNode parent) : base(parent)
      {
         TreeMapData = treeMapData;

         // Each input object wraps its payload under "Data" and its subtree under "Children". A
         // missing "Data" or "MPInstance" makes the constructor throw.
         IDataObject nodeData = (IDataObject)nodeObj["Data"];
         Data = nodeData;

         NodeId = ((nodeData["MPInstance"] as IDataObject)["Id"]).ToString();
         Title = (nodeData["DisplayText"]).ToString();

         // A missing size leaves the default 0, and IsEmpty treats such a node as having no area.
         _sizeLastSamledValue = ((object)nodeData["TreemapNodeSize"]).IfNotNull(Convert.ToDouble);
         // A missing colour becomes NaN, which the interpolators render grey fill with dark text.
         _colorLastSamledValue = Convert.ToDouble(((object)nodeData["TreemapNodeColour"]).IfNull(() => (object)Double.NaN));

         // Leaf nodes may have no "Children" entry; it is treated as an empty list.
         IEnumerable<IDataObject> enumerable = nodeObj["Children"] as IEnumerable<IDataObject> ?? Enumerable.Empty<IDataObject>();
         foreach (IDataObject nodeChild in enumerable)
         {
            // The base constructor receives the parent and links the child into it, so the local
            // variable is not used further.
            TreeMapNode child = new TreeMapNode(treeMapData, nodeChild, this);
         }
      }

      /// <summary>
      /// Gets the current instance.
      /// </summary>
      /// <value>The current instance.</value>
      protected override TreeMapNode GNodeThis => this;

      /// <summary>
      /// Gets the children.
      /// </summary>
      /// <value>The children.</value>
      public IEnumerable<TreeMapNode> Children => GNodeChildren;

      /// <summary>
      /// Gets the size.
      /// </summary>
      /// <value>The size.</value>
      public double Size => _sizeLastSamledValue;

      /// <summary>
      /// Gets the color.
      /// </summary>
      /// <value>The color.</value>
      public double Color => _colorLastSamledValue;

      /// <summary>
      /// Gets as string debug.
      /// </summary>
      /// <value>As string debug.</value>
      public string AsStringDebug => new GNodeToStringWriter<TreeMapNode>(this).PrintToString();

      /// <summary>
      /// Returns a <see cref="System.String" /> that represents this instance.
      /// </summary>
      /// <returns>A <see cref="System.String" /> that represents this instance.</returns>
      public override string ToString()
      {
         return Title != null ? string.Format("{0}[S={1}, C={2}]", Title, Size, Color) : base.ToString();
      }

      /// <summary>
      /// Returns a hash code for this instance.
      /// </summary>
      /// <returns>A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table.</returns>
      public override int GetHashCode()
      {
         // The hash depends only on NodeId, so nodes sharing an id hash alike.
         return NodeId.GetHashCode();
      }
   }
}
