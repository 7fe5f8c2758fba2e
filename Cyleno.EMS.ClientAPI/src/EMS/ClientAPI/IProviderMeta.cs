/*
 * Exposes the contract Type a provider serves and that contract's name.
 */
using System;

namespace Cyleno.EMS.ClientAPI
{
    public interface IProviderMeta
    {
        Type DataContract { get; }

        string DataContractName { get; }   
    }
}
