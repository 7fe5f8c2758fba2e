/*
 * Defines the event raised when a server's monitoring status changes, carrying the previous
 * status.
 */
namespace Cyleno.ZentaRia.HyperV.Topology
{
    public sealed partial class HyperVServer : TopologyNode
    {
        internal class MonitoringStatusChangedEvent : NotificationEvent<HyperVServer>
        {
            public readonly MonitoringStatus PreviosMonitoringStatus;

            internal MonitoringStatusChangedEvent(HyperVServer sender, MonitoringStatus prevStatus) : base(sender)
            {
                PreviosMonitoringStatus = prevStatus;
            }

            /// <summary>
            /// Read live from the sender, so it shows the state at the time of reading, not of
            /// raising.
            /// </summary>
            public MonitoringStatus CurrentMonitoringStatus => Sender.MonitoringStatusState.MonitoringStatus;
        }

    }
}
