namespace Cyleno.EMS.Core.Data.Model
{
    public interface IClusterDataView
    {
        /// <summary>
        /// Total Resource Pool's in this cluster.
        /// </summary>
        int ResourcePools { get; }

        /// <summary>
        /// Total Resource Pool's ( and Virtual App's ) in this cluster.
        /// </summary>
        int VirtualApps { get; }
    }
}
