/*
 * A type registry plus factories for object collections, optionally by type name, and for
 * instances of a given type.
 */
namespace Cyleno.ZentaRia.ClientAPI.ExtendableDataModel
{
    public interface IDataModel
    {
        IDataTypeCollection Types { get; }

        IDataObjectCollection CreateCollection();

        IDataObjectCollection CreateCollection(string typeName);

        IDataObject CreateInstance(IDataType type);
    }
}
