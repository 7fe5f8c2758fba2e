/*
 * Exposes a ClientAPI license record to PowerShell through the DCWrapper base class.
 */
using System.Management.Automation;
using Cyleno.EMS.ClientAPI;

namespace Cyleno.Psves
{
    public sealed class License : DCWrapper<LicenseDataContract>
    {
        internal License(LicenseDataContract data)
            : base(data)
        { }
    }
}
