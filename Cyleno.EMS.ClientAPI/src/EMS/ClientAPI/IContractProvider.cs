/*
 * Gives access to a held contract instance; T must be a class type implementing IContract.
 */
using Cyleno.EMS.ClientAPI.Framework;

namespace Cyleno.EMS.ClientAPI
{
    public interface IContractProvider<T> where T:class, IContract
    {
        T Contract { get; }        
    }
}
