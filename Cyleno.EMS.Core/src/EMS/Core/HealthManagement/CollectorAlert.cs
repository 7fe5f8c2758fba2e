/*
 * Defines collector health alerts: a shared base that checks whether the collector still exists
 * and formats its arguments, plus an unhealthy alert and a healthy alert whose FireEvent sends the
 * matching log event. The display name, monitoring group and job list are set on the alert before
 * it is reported, and they are only read when the event is built.
 */
using System.Collections.Generic;
using System.Linq;
using Cyleno.EMS.Common.Logging;
using Cyleno.EMS.Core.Data;
using Cyleno.EMS.Core.Data.Model;
using Cyleno.EMS.Core.EventLogProcessing;
using Cyleno.EMS.Core.HealthManagement;

namespace Cyleno.EMS.Core.HealthManagement
{
    public abstract class CollectorAlertBase : GenericAlert<Collector>
    {
        public string CollectorDispayNameArg { get; set; }
        public string MonGroupArg { get; set; }
        public List<string> CollectorJobsArg { get; set; }

        /// <summary>
        /// A collector counts as alive while the queryable set holds one whose Guid equals
        /// MappedObjectName, compared case-sensitively. On a lock timeout it answers true, so a
        /// busy store does not cause the object's health state to be dropped as dead.
        /// </summary>
        internal override bool CheckAlive(IQueryableSet qs)
        {
            try
            {
                return qs.Query<Collector>().Where(c => string.Compare(c.Guid, MappedObjectName, false) == 0).Count() > 0;
            }
            catch (LockTimeoutException ltex)
            {
                NTrace.post(0, GetType().FullName, $"CheckAlive -> can not access to data due lock timeout exceed. Timeout: {ltex.MillisecondsTimeout}");

                return true;
            }
        }

        public override string ToString()
        {
            return string.Format ("[{0}:{1}; Args(CollectorDispayNameArg={2}, MonGroupArg={3}]",
                Kind, MappedObjectName, CollectorDispayNameArg, MonGroupArg);
        }
    }

    public sealed class CollectorUnreachable : CollectorAlertBase
    {
        public override AlertKind Kind { get { return AlertKind.COLLECTOR_UNREACHABLE; } }
        public override bool IsHealthy { get { return false; } }
        internal override void FireEvent()
        {
            string description;

            // The message template depends on the license edition, and it is then formatted with
            // the collector display name as its single argument.
            description = this.Reporter.ActualLicense.LicenseEdition == Licensing.LicenseEdition.EnterprisePlus ?
                          Resources.CollectorHeartbeatFailedEP : Resources.CollectorHeartbeatFailedES;
            try
            {
                description = string.Format (description, new object [] { this.CollectorDispayNameArg});
            }
            catch (System.FormatException ex)
            {
                description = string.Empty;
                NTrace.post (1, "HR", ex.ToString ());
            }

            Log.CollectorBecameUnreachable(MappedObjectName, CollectorDispayNameArg, MonGroupArg, CollectorJobsArg, description).Send();
        }
    }

    public sealed class CollectorStillAlive : CollectorAlertBase
    {
        public override AlertKind Kind { get { return AlertKind.COLLECTOR_STILLALIVE; } }
        public override bool IsHealthy { get { return true; } }
        internal override void FireEvent()
        {
            Log.CollectorHasRecovered(CollectorDispayNameArg, MonGroupArg, MappedObjectName).Send();
        }
    }
}
