namespace Cyleno.Visualization.Library.Controls.TreeMap
{
   using System;
   using System.Collections.Generic;
   using System.Linq;
   using Dev.ADT.AbstractTree;
   using MP.Toolkit.Logging;
   using EMS.Common.Logging;
   using MP.Toolkit.Functional;
   using MP.Toolkit.ThrowAssistant;

   /// <summary>
   /// Represents all elements of TreemapControl data.
   /// </summary>
   /// <seealso cref="TreeMapNode" />
   internal sealed class TreeMapData 
   {
      private static readonly ITid TID = Tid<TreeMapData>.Instance;
      private static readonly ILogger Logger = LoggingProvider.Instance.GetLogger(TID);

      /// <summary>
      /// List of root nodes in the tree map.
      /// </summary>
      private List<TreeMapNode> _rootNodes;

      /// <summary>
      /// Flat list of all nodes.
      /// </summary>
      private List<TreeMapNode> _treeNodesFlat;

      /// <summary>
      /// Initializes a new instance of the <see cref="TreeMapData"/> class.
      /// </summary>
      /// <param name="rootNodes">The root node.</param>
      /// <exception cref="ArgumentNullException">rootNodes.</exception>
      internal TreeMapData(List<TreeMapNode> rootNodes)
      {
         // The list is kept by reference, not copied, so nodes added to it after construction are
         // included once Initialize runs.
         rootNodes.IfNull(ThrowHelper.ThrowArgumentNull("rootNodes"));
         _rootNodes = rootNodes;
      }

      /// <summary>
      /// Initializes this instance.
      /// </summary>
      internal void Initialize()
      {
         // Every node of every root is flattened in preorder, so children count as well as roots.
         // IsEmpty reads this list, so Initialize must run before it.
         _treeNodesFlat = _rootNodes
            .SelectMany(node => GNodeTraversal.Traverse(node, TraversalType.Preorder))
            .Select(n => n)
            .ToList();

         // The flat list is ordered by ordinal NodeId, which makes the order independent of
         // culture and of input order. Nodes with duplicate ids are kept side by side.
         _treeNodesFlat.Sort((x, y) => string.CompareOrdinal(x.NodeId, y.NodeId));
      }

      /// <summary>
      /// Gets the root.
      /// </summary>
      /// <value>The root.</value>
      public IList<TreeMapNode> Root => _rootNodes;

      /// <summary>
      /// Gets a value indicating whether this instance is empty.
      /// </summary>
      /// <value><c>true</c> if this instance is empty; otherwise, <c>false</c>.</value>
      public bool IsEmpty => !_treeNodesFlat.Any(treeNode => treeNode.Size > 0);
   }
}
