/*
 * Hyper-V license locator that also distributes a License and exposes the one currently in effect.
 */
using Cyleno.EMS.Core.EventLogProcessing;

namespace Cyleno.EMS.Core.Licensing
{
    public interface ILicenseDispatcher : ILicenseLocator<Cyleno.ZentaRia.HyperV.Licensing.IHVLicense>
    {
        void DistributeLicense(License lic);
        License ActualLicense { get; }
    }
}
