/*
 * Uses a state pattern: each state object handles the monitoring commands and reports its own
 * status, while the automat swaps in a new state through SetState and exposes the context the
 * states share.
 */
namespace Cyleno.ZentaRia.HyperV.Topology
{
    internal interface IMonitoringStatusAutomatState
    {
        void EnableMonitoring();
        void DisableMonitoring();
        void Refresh();
        void Undo();
        void Reset();
        MonitoringStatus MonitoringStatus { get; }
    }

    internal interface IMonitoringStatusAutomat<TAutomatContext>
    {
        void SetState(IMonitoringStatusAutomatState newState);

        TAutomatContext Context { get; }
    }
}
