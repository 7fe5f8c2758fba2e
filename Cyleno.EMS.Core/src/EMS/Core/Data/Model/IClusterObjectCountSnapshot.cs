/*
 * Counts of resource pools and virtual apps in a cluster, plus a total.
 */
namespace Cyleno.EMS.Core.Data.Model
{
    public interface IClusterObjectCountSnapshot
    {
        int ResourcePools { get; }
        int VirtualApps { get; }
        int GetTotal();
    }
}
