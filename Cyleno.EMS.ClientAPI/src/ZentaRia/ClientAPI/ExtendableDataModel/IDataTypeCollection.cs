/*
 * Data types looked up by name, with Create taking a name and optionally a base type name.
 */
using System.Collections.Generic;

namespace Cyleno.ZentaRia.ClientAPI.ExtendableDataModel
{
    public interface IDataTypeCollection : IEnumerable<IDataType>
    {
        IDataType this[string name] { get; }

        IDataType Create(string name);

        IDataType Create(string name, string baseTypeName);
    }
}
