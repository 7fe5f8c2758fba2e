/*
 * Gives an integer weight for a topology element of type T.
 */
namespace Cyleno.EMS.Core.Data.Model
{
    internal interface ITopoWeight<T> where T : TopologyElement
    {
        int GetWeight(T topoEl);
    }
}
