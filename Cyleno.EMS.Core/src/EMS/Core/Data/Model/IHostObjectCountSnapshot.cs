/*
 * Counts of CPU packages, network interfaces and VMs on a host.
 */
namespace Cyleno.EMS.Core.Data.Model
{
    public interface IHostObjectCountSnapshot
    {
        int CpuPackages { get; }
        int Nets { get; }
        int VMs { get; }
    }
}
