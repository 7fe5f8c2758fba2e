/*
 * A data type with a BaseType, a Name and a collection of property definitions.
 */
namespace Cyleno.ZentaRia.ClientAPI.ExtendableDataModel
{
    public interface IDataType
    {
        IDataType BaseType { get; }

        string Name { get; }

        IDataPropertyCollection Properties { get; }
    }
}
