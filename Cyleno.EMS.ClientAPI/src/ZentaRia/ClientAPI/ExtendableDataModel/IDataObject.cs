/*
 * An object of some data type whose properties are read and written by name.
 */
namespace Cyleno.ZentaRia.ClientAPI.ExtendableDataModel
{
    public interface IDataObject
    {
        IDataType Type { get; }

        object this[string propertyName] { get; set; }
    }
}
