/*
 * Generic locator that returns the current license of type T and raises OnLicenseChanged with the
 * new license.
 */
using Cyleno.EMS.Core.EventLogProcessing;

namespace Cyleno.EMS.Core.Licensing
{
    public delegate void LicenseChanged<T>(T license) where T : ILicense;

    public interface ILicenseLocator<T> where T : ILicense
    {
        T GetLicense();
        event LicenseChanged<T> OnLicenseChanged;
    }
}
