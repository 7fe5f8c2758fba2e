namespace Cyleno.Setup.GaltaZo.Model
{
    /// <summary>
    /// Indexes of the suite's products: the extensions service, its web console and the collector.
    /// </summary>
    public static class E_GaltaZoId
    {
        public const int VES = 0;
        public const int UI = 1;
        public const int VESVIC = 2;
    }
}

namespace Cyleno.Setup.GaltaZo
{
    /// <summary>
    /// Indexes that the pages use for the collector (product and extension 2, the VMware packs)
    /// and for the service that brokers collector deployment through a resource pool (product 0).
    /// </summary>
    public static class ExtensionsDefine
    {
        public const int eBrokerExtension = 0;
        public const int eVMWareExtension = 2;
    }
}

namespace Cyleno.Setup.GaltaZo.Data
{
}

namespace Cyleno.Setup.GaltaZo.Manager
{
}
