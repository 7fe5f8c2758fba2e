namespace Cyleno.Visualization.Library.DataQueries.DiagramWidget
{
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Microsoft.EnterpriseManagement.Presentation.DataAccess;

    /// <summary>
    /// Basic interface for adapting target entities for a display in Diagram View.
    /// </summary>
    public interface ITargetEntityAdapter
    {
        /// <summary>
        /// Turns one target entity into the set of data objects shown for it in the diagram.
        /// </summary>
        Task<IEnumerable<IDataObject>> Process(IDataObject targetEntity);
    }
}
