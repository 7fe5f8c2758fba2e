/*
 * Client API access used by cmdlets: fetch all instances of a contract type, look one up with a
 * selector, or get an invoker for a named server method.
 */
using System.Collections;
using System.Collections.Generic;
using Cyleno.Psves.Helpers;

 using  Cyleno.EMS.ClientAPI;

namespace Cyleno.Psves
{
    internal interface IClApiInterface
    {
#pragma warning disable 0693
        IList<T> GetInstances<T>() where T : class, IContract;

        ClApiMethodInvoker GetInvoker<T>(string methodName, IPsvesErrorHandler errorHandler) where T : class, IContract;
        ClApiMethodInvoker GetInvoker<T>(string methodName) where T : class, IContract;

        T GetInstances<T>(ISelector<T> selector, IPsvesErrorHandler errorHandler) where T : class, IContract;
#pragma warning restore 0693
    }
}
