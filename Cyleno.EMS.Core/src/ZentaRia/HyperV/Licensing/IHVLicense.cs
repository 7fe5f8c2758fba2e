using Cyleno.EMS.Core.Licensing;

namespace Cyleno.ZentaRia.HyperV.Licensing
{
    /// <summary>
    /// Cyleno.EMS.Core.Licensing.ILicense extended with CountableResource
    /// </summary>
    public interface IHVLicense : ILicense
    {
        /// <summary>
        /// Counter of management server unified licensing
        /// </summary>
        ICountableResource CountableResource { get; }

        /// <summary>
        /// Number of sockets
        /// </summary>
        int TotalSockets { get; }

        /// <summary>
        /// Allocated by workers sockets
        /// </summary>
        int AllocatedSockets { get; }
    }
}
