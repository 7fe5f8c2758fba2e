/*
 * Runs the monitoring status of a Hyper-V server as a state machine tied to licensing. The automat
 * holds the current state; each state handles enable, disable, refresh, undo and reset by building
 * the next state with itself as parent and handing it to SetState, which raises
 * MonitoringStatusChangedEvent on the server when the reported status changes. Enabling from
 * NotMonitored goes to Expired, Monitored or Exceed depending on the licence and on whether a
 * counted-resource consumer can be taken, and disabling a Monitored server releases that consumer.
 */
using System;
using Cyleno.EMS.Core.Helpers;
using Cyleno.ZentaRia.HyperV.Licensing;

namespace Cyleno.ZentaRia.HyperV.Topology
{
    public sealed partial class HyperVServer : TopologyNode
    {
        internal class MonitoringStatusAutomat : IMonitoringStatusAutomat<HyperVServer>
        {
            HyperVServer m_automatContext;
            IMonitoringStatusAutomatState m_monitoringStatusState;
            protected readonly object Sync = new object();

            public MonitoringStatusAutomat(Type initialState, HyperVServer automatContext)
            {
                // The initial state is built through its (automat, parentState) constructor with a
                // null parent, so Undo on it does nothing; initialState must provide that
                // constructor.
                m_monitoringStatusState = (IMonitoringStatusAutomatState)Activator.CreateInstance(initialState, new object[] { this, null });
                m_automatContext = automatContext;
            }

            public void SetState(IMonitoringStatusAutomatState newState)
            {
                var prevMonitoringStatus = m_monitoringStatusState.MonitoringStatus;
                var currentMonitoringStatus = newState.MonitoringStatus;

                // The new state is in place before the event is raised, so CurrentMonitoringStatus
                // read by a handler already reports it.
                m_monitoringStatusState = newState;

                // Only a change of reported status notifies: NotMonitored to Exceed raises the
                // event, while Reset from NotMonitored to a new NotMonitored does not.
                if (prevMonitoringStatus != currentMonitoringStatus)
                {
                    m_automatContext.Notify(new MonitoringStatusChangedEvent(m_automatContext, prevMonitoringStatus));
                }
            }

            public HyperVServer Context => m_automatContext;

            internal IMonitoringStatusAutomatState MonitoringStatusState
            {
                get
                {
                    lock (Sync)
                    {
                        return m_monitoringStatusState;
                    }
                }
            }

        }

        internal abstract class StateBase<TAutomatContext>
        {
            public readonly IMonitoringStatusAutomat<TAutomatContext> Automat;
            protected readonly IMonitoringStatusAutomatState ParentState;

            public StateBase(IMonitoringStatusAutomat<TAutomatContext> automat, IMonitoringStatusAutomatState parentState)
            {
                if (automat == null)
                {
                    throw new ArgumentNullException(nameof(automat));
                }

                Automat = automat;
                ParentState = parentState;
            }

            protected void AutomatSetState<TNewState>()
                where TNewState : IMonitoringStatusAutomatState
            {
                // The current state becomes the new state's parent, which is what Undo returns to.
                var state = (IMonitoringStatusAutomatState)Activator.CreateInstance(typeof(TNewState), Automat, this);
                Automat.SetState(state);
            }

            public virtual void Refresh()
            {
                return;
            }

            /// <summary>
            /// Undo reinstates the parent instance itself, going through SetState so a status
            /// change still notifies.
            /// </summary>
            public virtual void Undo()
            {
                if (ParentState != null)
                {
                    Automat.SetState(ParentState);
                }
            }

            public void Reset()
            {
                // Reset leads to NotMonitored from any state, Expired included.
                AutomatSetState<NotMonitoredState>();
            }

        }

        internal class MonitoredState : StateBase<HyperVServer>, IMonitoringStatusAutomatState
        {
            public MonitoredState(IMonitoringStatusAutomat<HyperVServer> automat, IMonitoringStatusAutomatState parentState) :
                base(automat, parentState)
            {
            }

            public void EnableMonitoring()
            {
                return;
            }

            public void DisableMonitoring()
            {
                // Releases the consumer that NotMonitored.EnableMonitoring stored on the server.
                DisposeHelper.NullSafeDispose(Automat.Context.m_crt);
                AutomatSetState<NotMonitoredState>();
            }

            public MonitoringStatus MonitoringStatus => MonitoringStatus.Monitored;
        }

        internal class NotMonitoredState : StateBase<HyperVServer>, IMonitoringStatusAutomatState
        {
            public NotMonitoredState(IMonitoringStatusAutomat<HyperVServer> automat, IMonitoringStatusAutomatState parentState) :
                base(automat, parentState)
            {
            }

            public void EnableMonitoring()
            {
                var lic = Automat.Context.HVRoot.Licence;
                
                if (lic.Expired)
                {
                    AutomatSetState<ExpiredState>();
                }
                else
                {
                    // The consumer is stored on the server even when null; null is taken as no
                    // free capacity and leads to Exceed.
                    var crt = lic.CountableResource.CreateConsumer(Automat.Context);
                    Automat.Context.m_crt = crt;
                    if (crt != null)
                    {
                        AutomatSetState<MonitoredState>();
                    }
                    else
                    {
                        AutomatSetState<ExceedState>();
                    }
                }
            }

            public void DisableMonitoring()
            {
                return;
            }

            public MonitoringStatus MonitoringStatus => MonitoringStatus.NotMonitored;
        }

        internal class ExpiredState : StateBase<HyperVServer>, IMonitoringStatusAutomatState
        {
            public ExpiredState(IMonitoringStatusAutomat<HyperVServer> automat, IMonitoringStatusAutomatState parentState) :
                base(automat, parentState)
            {
            }

            public void EnableMonitoring()
            {
                return;
            }

            public void DisableMonitoring()
            {
                return;
            }

            /// <summary>
            /// Expired cannot be left by Undo; Reset still leads out of it.
            /// </summary>
            public override void Undo()
            {
                return;
            }

            public MonitoringStatus MonitoringStatus => MonitoringStatus.Expired;
        }

        /// <summary>
        /// Listing the interface again makes this class's own DisableMonitoring and
        /// MonitoringStatus the interface members, while EnableMonitoring comes from
        /// NotMonitoredState, so enabling from Exceed retries the licence checks.
        /// </summary>
        internal class ExceedState : NotMonitoredState, IMonitoringStatusAutomatState
        {
            public ExceedState(IMonitoringStatusAutomat<HyperVServer> automat, IMonitoringStatusAutomatState parentState) :
                base(automat, parentState)
            {
            }

            public new void DisableMonitoring()
            {
                AutomatSetState<NotMonitoredState>();
            }

            public override void Refresh()
            {
                var lic = Automat.Context.HVRoot.Licence;
                if (!lic.Expired)
                {
                    // The consumer is only a probe of free capacity and is disposed at once;
                    // success moves back to NotMonitored, not Monitored, so a later
                    // EnableMonitoring takes the real one.
                    using (var crt = lic.CountableResource.CreateConsumer(Automat.Context))
                    {
                        if (crt != null)
                        {
                            AutomatSetState<NotMonitoredState>();
                        }
                    }
                }
                else
                {
                    AutomatSetState<ExpiredState>();
                }
            }

            public MonitoringStatus MonitoringStatus => MonitoringStatus.Exceed;
        }
    }
}
