/*
 * A collection of data objects that also reports its collection type.
 */
using System.Collections.Generic;

namespace Cyleno.ZentaRia.ClientAPI.ExtendableDataModel
{
    public interface IDataObjectCollection : ICollection<IDataObject>
    {
        IDataObjectCollectionType Type { get; }
    }
}
