/*
 * Gateway settings keyed by Host, in which every member, the key included, has a setter.
 */
using Cyleno.EMS.ClientAPI;

namespace Cyleno.EMS.ClientAPI
{
    [DataContractClass("ScomGateway")]
    public interface ScomGatewayContract : IContract
    {
        [Property("Enabled")]
        bool Enabled { get; set; }

        [Id("Host")]
        string Host { get; set; }

        [Property("User")]
        string User { get; set; }

        [Property("Password")]
        string Password { get; set; }

    }
}
