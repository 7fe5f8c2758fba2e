namespace Cyleno.EMS.Core.Data.Model
{
    public interface IHostDataView
    {
        /// <summary>
        /// Total CPU's count on host.
        /// </summary>
        int CpuPackages { get; }

        /// <summary>
        /// Total Nic's count on host.
        /// </summary>
        int Nets { get; }

        /// <summary>
        /// Total Running VM count on this host
        /// </summary>
        int VMs { get; }
    }
}
