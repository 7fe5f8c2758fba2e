using System;
using System.Reflection.Emit;

namespace Cyleno.EMS.Core.HealthManagement
{
    /// <summary>
    /// Represents what, when, and why has happened in the system.
    /// We could have specific logic to react on alerts (GC/Reactor)
    /// </summary>
    public enum AlertKind
    {
        /// <summary>
        /// The periodically checker was unable to connect to collector
        /// </summary>
        COLLECTOR_UNREACHABLE,
        /// <summary>
        /// Collector finaly returned to normal mode
        /// </summary>
        COLLECTOR_STILLALIVE,

        /// <summary>
        /// Collector has encounterd an error while target processing (target was disabled at collector)
        /// </summary>
        TARGET_CONNECTION_LOST,
        /// <summary>
        /// Collector has successfully processed target and data flow is ready
        /// </summary>
        TARGET_CONNECTION_RESTORED,

        /// <summary>
        /// The last collector in the monitoring group is unavailable due to any reason
        /// </summary>
        MONGROUP_NO_COLLECTORS,

        /// <summary>
        /// The first sane colletor for the monitoring group occurs
        /// </summary>
        MONGROUP_HEALTHY,

        /// <summary>
        /// License state expired
        /// </summary>
        LICENSE_STATE_EXPIRE,

        /// <summary>
        /// License state is set normal
        /// </summary>
        LICENSE_STATE_NORMAL,

        /// <summary>
        /// License server state is on warning (sockets count exeeded by some hosts)
        /// </summary>
        LICENSE_STATE_SOCKETS_EXCEEDED,

        /// <summary>
        /// Hyper-V license is recognized
        /// </summary>
        HV_LICENSE_STATE_NORMAL,

        /// <summary>
        /// Hyper-V license is not recognized
        /// </summary>
        HV_LICENSE_STATE_SOCKETS_EXCEEDED,
    }
}
