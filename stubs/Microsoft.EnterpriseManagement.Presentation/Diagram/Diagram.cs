// Stand-in for the console's diagram control contracts: the items of a diagram's data (nodes,
// edges, the management entities they show) and the router that feeds it.
using System.Collections.Generic;
using Microsoft.EnterpriseManagement.Presentation.DataAccess;

namespace Microsoft.EnterpriseManagement.Presentation.Controls.Diagram
{
    public enum DiagramItemType
    {
        Node,
        Edge,
        ManagementEntity
    }

    public interface IDiagramItem
    {
        object Id { get; }
        DiagramItemType DiagramItemType { get; }

        /// <summary>The object the item shows: a node's or edge's diagram data, or the entity itself.</summary>
        IDataObject InnerDataObject { get; }
    }

    public class DiagramItem : IDiagramItem
    {
        DiagramItem(object id, DiagramItemType type, IDataObject inner)
        {
            Id = id;
            DiagramItemType = type;
            InnerDataObject = inner;
        }

        public object Id { get; private set; }
        public DiagramItemType DiagramItemType { get; private set; }
        public IDataObject InnerDataObject { get; private set; }

        /// <summary>
        /// A node has SourceNodeId-less diagram data, an edge SourceNodeId and TargetNodeId, a
        /// management entity (type mpinstance://...) an Id; anything else is no diagram item (null).
        /// </summary>
        public static IDiagramItem CreateDiagramItem(IDataObject dataObject)
        {
            if (dataObject == null)
                return null;
            var properties = dataObject.Type.Properties;
            if (properties.FindProperty("SourceNodeId") != null && properties.FindProperty("TargetNodeId") != null)
                return new DiagramItem(dataObject["Id"], DiagramItemType.Edge, dataObject["DiagramData"] as IDataObject);
            if (properties.FindProperty("DiagramData") != null)
                return new DiagramItem(dataObject["Id"], DiagramItemType.Node, dataObject["DiagramData"] as IDataObject);
            if (dataObject.Type.Name != null && dataObject.Type.Name.StartsWith("mpinstance:") && properties.FindProperty("Id") != null)
                return new DiagramItem(dataObject["Id"], DiagramItemType.ManagementEntity, dataObject);
            return null;
        }
    }

    /// <summary>What a diagram reads from its data source: the items, and the changes to them.</summary>
    public interface IDataSourceRouter
    {
        IEnumerable<IDataObject> DataSource { get; }
        IEnumerable<IDataObject> AddedItems { get; }
        IEnumerable<IDataObject> RemovedItems { get; }
        IEnumerable<IDataObject> ReplacedItems { get; }
    }
}
