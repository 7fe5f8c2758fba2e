/*
 * Models Hyper-V license alerts about socket counts. A shared base holds the licensed and
 * allocated socket numbers, passes every liveness check and prints both numbers in ToString. The
 * exceeded alert adds the required socket count and reports unhealthy, while the normal alert
 * reports healthy; each sends its own log event when fired.
 */
using Cyleno.EMS.Core.EventLogProcessing;
using Cyleno.ZentaRia.HyperV.Licensing;

namespace Cyleno.EMS.Core.HealthManagement
{
    public abstract class HyperVLicenseAlertBase : GenericAlert<IHVLicense>
    {
        public int LicSocketsNumber { get; set; }
        public int LicSocketsAllocated { get; set; }

        internal override bool CheckAlive(IQueryableSet qs)
        {
            // Returns true without querying the set, so a liveness check never drops these alerts.
            return true;
        }

        public override string ToString()
        {
            // Example output: "[HV_LICENSE_STATE_NORMAL:srv1; Args(LicSocketsNumber=4,
            // LicSocketsAllocated=2)]".
            return $"[{this.Kind}:{this.MappedObjectName}; "
                + $"Args(LicSocketsNumber={this.LicSocketsNumber}, "
                + $"LicSocketsAllocated={this.LicSocketsAllocated})]";
        }
    }

    public sealed class HyperVLicenceSocketsExceededAlert : HyperVLicenseAlertBase
    {
        public int SocketsRequired { get; set; }
        public override AlertKind Kind => AlertKind.HV_LICENSE_STATE_SOCKETS_EXCEEDED;

        public override bool IsHealthy => false;

        internal override void FireEvent()
        {
            // Passes the licensed, allocated and required socket counts to the log entry and sends
            // it at once.
            Log
                .HyperVLicenseExceeded(this.LicSocketsNumber, this.LicSocketsAllocated, this.SocketsRequired)
                .Send();
        }

        public override string ToString()
        {
            return $"[{this.Kind}:{this.MappedObjectName}; "
                + $"Args(LicSocketsNumber={this.LicSocketsNumber}, "
                + $"LicSocketsAllocated={this.LicSocketsAllocated}, "
                + $"SocketsRequired={this.SocketsRequired})]";
        }
    }

    public sealed class HyperVLicenceNormallAlert : HyperVLicenseAlertBase
    {
        public override AlertKind Kind => AlertKind.HV_LICENSE_STATE_NORMAL;

        public override bool IsHealthy => true;

        internal override void FireEvent()
        {
            Log.HyperVLicenseIsValid().Send();
        }
    }
}
