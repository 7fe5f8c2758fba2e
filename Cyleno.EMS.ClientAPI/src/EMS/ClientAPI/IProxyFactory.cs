using System;

namespace Cyleno.EMS.ClientAPI
{
    /// <summary>
    /// Builds proxies that implement contract interfaces.
    /// </summary>
    public interface IProxyFactory
    {
        /// <summary>
        /// Returns dynamic proxy object for given entityType
        /// </summary>
        T CreateProxy<T>(params object[] arguments) where T:class, IContract;

        object CreateProxy(Type contract, params object[] arguments);
    }
}
