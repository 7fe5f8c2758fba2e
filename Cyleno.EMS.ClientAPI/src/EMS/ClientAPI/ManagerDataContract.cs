/*
 * Abstract contract for a manager record exposing its key Id and a Version that only the
 * implementing class can set.
 */
using System;

namespace Cyleno.EMS.ClientAPI
{
    [DataContractClass("RALVOVEL_Manager")]
    public abstract class ManagerDataContract : DataContract, IContract
    {
        [Id("Id")]
        public abstract string Id { get; }

        [Property("Version")]
        public abstract string Version { get; protected set; }
    }
}
