/*
 * Declares the contracts of the monitoring state machine: a state handles the monitoring commands
 * and reports its status, and the automat swaps states and exposes its context.
 */
using Cyleno.EMS.Core.Helpers;
using Cyleno.ZentaRia.HyperV.Licensing;

namespace Cyleno.ZentaRia.HyperV.Topology
{
    internal interface IMonitoringStatusAutomatState
    {
        void EnableMonitoring();
        void DisableMonitoring();
        void Refresh();
        MonitoringStatus MonitoringStatus { get; }
        void Undo();
        void Reset();
    }

    internal interface IMonitoringStatusAutomat<out TAutomatContext>
    {
        void SetState(IMonitoringStatusAutomatState newState);
        TAutomatContext Context { get; }
    }
}
