/*
 * Lists a provider's methods as a read-only collection, so callers cannot change it through the
 * result.
 */
using System.Collections.ObjectModel;
using Cyleno.EMS.ClientAPI.MethodCalling;

namespace Cyleno.EMS.ClientAPI
{
    public interface IProviderMethods
    {
        ReadOnlyCollection<ProviderMethod> GetMethods();
    }
}
