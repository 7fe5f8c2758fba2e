/*
 * Describes a server record of class "HyperVServer" as a read-only contract: Id is the key, every
 * other member maps to the remote property of the same name, and none has a setter.
 */
namespace Cyleno.EMS.ClientAPI
{
    [DataContractClass("HyperVServer")]
    public interface HyperVServerDataContract : IContract
    {
        [Id("Id")]
        string Id { get; }

        [Property("Name")]
        string Name { get; }

        [Property("Cluster")]
        string Cluster { get; }

        [Property("Vmm")]
        string Vmm { get; }

        [Property("Monitored")]
        bool Monitored { get; }

        [Property("Sockets")]
        int Sockets { get; }

        [Property("State")]
        int State { get; }

        [Property("VEServer")]
        string VEServer { get; }

        [Property("LSig")]
        string LSig { get; }
    }
}
