/*
 * Collects a provider binding, a This object and named arguments, and Invoke returns an Object.
 */
using System;
using Cyleno.EMS.ClientAPI.MethodCalling;

namespace Cyleno.EMS.ClientAPI
{
    public interface IMethodInvoker
    {
        Object This { get; set; }
        void BindToProvider(IDataProvider provider);
        void SetArgument(String argName, Object argValue);
        Object Invoke();
    }
}
