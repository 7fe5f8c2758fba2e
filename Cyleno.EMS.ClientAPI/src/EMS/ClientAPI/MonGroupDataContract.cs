/*
 * A read-only contract keyed by Name that also carries a Default flag.
 */
namespace Cyleno.EMS.ClientAPI
{
    [DataContractClass("RALVOVEL_MonitoringGroup")]
    public interface MonGroupDataContract : IContract
    {
        [Id("Name")]
        string Name { get; }
        [Property("Default")]
        bool Default { get; }
    }
}
