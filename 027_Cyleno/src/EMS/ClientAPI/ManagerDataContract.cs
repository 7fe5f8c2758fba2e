using System;

namespace Cyleno.EMS.ClientAPI
{
    /// <summary>
    /// The server manager record, exposing only its Id and Version.
    /// </summary>
    [DataContractClass("RALVOVEL_Manager")]
    public interface ManagerDataContract : IContract
    {
        [Id("Id")]
        string Id { get; }

        [Property("Version")]
        string Version { get; }
    }
}
