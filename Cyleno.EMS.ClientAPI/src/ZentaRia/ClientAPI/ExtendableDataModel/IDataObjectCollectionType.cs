/*
 * A collection type known only by its Name.
 */
namespace Cyleno.ZentaRia.ClientAPI.ExtendableDataModel
{
    public interface IDataObjectCollectionType
    {
        string Name { get; }
    }
}
