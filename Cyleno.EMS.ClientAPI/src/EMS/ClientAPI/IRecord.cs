/*
 * A row of values read by name through GetValue.
 */
namespace Cyleno.EMS.ClientAPI
{
    public interface IRecord
    {
        object GetValue(string classRowName);
    }
}
