/*
 * Groups the nested enums PathType and HVPerfVersion under one class.
 */
namespace Cyleno.Virt.Extensions.HyperV.Modules.HVInfrastructure
{
    public class Enums
    {
        public enum PathType
        {
            VM, Snapshot, Base
        }

        public enum HVPerfVersion
        {
            RTM, R2, vNext, Unknown
        }
    }
}
