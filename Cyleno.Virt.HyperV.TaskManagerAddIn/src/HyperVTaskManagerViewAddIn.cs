/*
 * Hosts a task manager view in the Virtual Machine Manager console and fills it with host details
 * for the selected scope. One CylenoTaskManagerControl is built, and each scope change creates a
 * short-lived handler that writes into that same control. A host scope is summarised synchronously
 * from its context object. A cluster scope queries each node through PsTask and pushes the
 * collected rows once the last reply arrives. Rows are dictionaries keyed by HVTMProperties names,
 * and CurrentHandler lets an older cluster handler see that a newer scope has replaced it.
 */
using Microsoft.SystemCenter.VirtualMachineManager.UIAddIns;
using System;
using System.AddIn;
using System.Linq;
using System.Windows;
using Microsoft.SystemCenter.VirtualMachineManager.UIAddIns.PowerShell;
using ContextTypes = Microsoft.SystemCenter.VirtualMachineManager.UIAddIns.ContextTypes;
using System.Collections.Generic;
using VC = Cyleno.Virt.WPF.UIControlLib;
using Tid = Cyleno.EMS.Common.Logging.Tid<Cyleno.Virt.HyperV.TaskManagerAddIn.HyperVTaskManagerViewAddIn>;
using static Cyleno.MP.Toolkit.Logging.LoggingProvider;

namespace Cyleno.Virt.HyperV.TaskManagerAddIn
{
    [AddIn("Cyleno Task Manager for Hyper-V")]
    public class HyperVTaskManagerViewAddIn : ViewAddInBase
    {
        protected static readonly Cyleno.MP.Toolkit.Logging.ILogger Logger = Instance.GetLogger(Tid.Instance);
        /// <summary>
        /// The view control shared with every handler; handlers receive it through their
        /// constructors and send their rows to it.
        /// </summary>
        protected CylenoTaskManagerControl CylenoTaskManager;
        /// <summary>
        /// Set only on cluster handlers, pointing back at the view add-in that created them; it
        /// stays null on the view add-in itself and on host handlers.
        /// </summary>
        internal HyperVTaskManagerViewAddIn Owner;
        /// <summary>
        /// Holds the handler created by the most recent SetCurrentScope; it is volatile so that
        /// cluster callbacks compare against the latest assignment.
        /// </summary>
        internal volatile object CurrentHandler;
        public override FrameworkElement CreateViewControl()
        {
            try
            {
                CylenoTaskManager = new CylenoTaskManagerControl();

                // When no shell instance exists, the subscription is skipped and the control is
                // still returned.
                if (PowerShellContext.GetInstance() != null)
                {
                    PowerShellContext.GetInstance().OnConnected += HyperVTaskManagerViewAddIn_OnConnected;
                }
            }
            catch (Exception ex)
            {
                // The exception is logged rather than propagated, and the field is returned as it
                // stands.
                Logger.WriteLine(ex.ToString());
            }
            return CylenoTaskManager;
        }

        void HyperVTaskManagerViewAddIn_OnConnected(object sender, EventArgs e)
        {
        }

        public override void SetCurrentScope(ContextTypes.AddInContextType scopeType, ContextTypes.ContextObject scopeObject)
        {
            try
            {
                // Only Cluster and Host scopes are handled; any other scope type leaves the
                // control and CurrentHandler unchanged.
                switch (scopeType)
                {
                    case ContextTypes.AddInContextType.Cluster:
                        {
                            // Owner lets the cluster handler check, when its asynchronous queries
                            // finish, whether it is still the current handler.
                            var clusterAddin = new ClusterAddin(CylenoTaskManager) { Owner = this };
                            // Assigned before the queries start, so their callbacks find this
                            // handler already current.
                            CurrentHandler = clusterAddin;
                            clusterAddin.SetCurrentScope(scopeType, scopeObject);
                        }
                        break;
                    case ContextTypes.AddInContextType.Host:
                        {
                            // No Owner is needed here because the host handler fills the control
                            // before returning.
                            var hostAddin = new HostAddin(CylenoTaskManager);
                            CurrentHandler = hostAddin;
                            hostAddin.SetCurrentScope(scopeType, scopeObject);
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine(ex.ToString());
                // The null-conditional covers a scope change that arrives when the control was
                // never created.
                CylenoTaskManager?.SetError(ex);
            }
        }

        public override void OnHide()
        {
            CylenoTaskManager.OnHide();
        }
    }

    /// <summary>
    /// Handler for a single-host scope that turns the HostContext into one row.
    /// </summary>
    public class HostAddin : HyperVTaskManagerViewAddIn
    {
        public HostAddin(CylenoTaskManagerControl cylenoTaskManager)
        {
            CylenoTaskManager = cylenoTaskManager;
        }

        public override void SetCurrentScope(ContextTypes.AddInContextType scopeType, ContextTypes.ContextObject scopeObject)
        {
            // A scope object that is not a HostContext yields null, and the control then receives
            // an empty list.
            var hcont = scopeObject as ContextTypes.HostContext;
            var obj = new List<Dictionary<string, object>>();

            AddHost(hcont, obj);

            CylenoTaskManager.SetCurrentScope(obj);
        }

        private void AddHost(ContextTypes.HostContext hcont, List<Dictionary<string, object>> obj)
        {
            if (hcont != null)
            {
                // Dividing by 1024³ converts the value to gigabytes, e.g. 17179869184 gives 16.0;
                // ProcessorSpeed / 1000.0 with F2 turns 2400 into "2.40".
                var gbs = hcont.TotalMemory / (1024d * 1024d * 1024d);
                obj.Add(new Dictionary<string, object>
                {
                    {VC.HVTMProperties.Host.ToString(), hcont.Name},
                    {VC.HVTMProperties.Memory.ToString(), gbs},
                    {VC.HVTMProperties.Processor.ToString(), $"{""} {hcont.ProcessorSpeed / 1000.0:F2} @ GHz"},
                    {VC.HVTMProperties.Core.ToString(), hcont.CoresPerCPU},
                    {VC.HVTMProperties.Logical.ToString(), hcont.LogicalProcessorCount},
                    {VC.HVTMProperties.Cluster.ToString(), ""}
                });
            }
        }
    }

    /// <summary>
    /// Handler for a cluster scope: it adds a cluster-name row, then adds one row per node as
    /// asynchronous Get-SCVMHost queries complete.
    /// </summary>
    public class ClusterAddin : HyperVTaskManagerViewAddIn
    {
        private List<Dictionary<string, object>> _obj = new List<Dictionary<string, object>>();
        /// <summary>
        /// Counts node queries still outstanding; it is incremented before each query starts and
        /// decremented in each callback, so it reaches zero when the last reply is handled.
        /// </summary>
        private long _hostcount;
        private readonly object _lock = new object();
        /// <summary>
        /// The write lock is held while queries are issued and each callback takes the read lock,
        /// so a reply cannot be counted until every node's query has incremented _hostcount.
        /// </summary>
        private readonly System.Threading.ReaderWriterLockSlim _globalLock = new System.Threading.ReaderWriterLockSlim();

        public ClusterAddin(CylenoTaskManagerControl cylenoTaskManager)
        {
            CylenoTaskManager = cylenoTaskManager;
        }

        public override void SetCurrentScope(ContextTypes.AddInContextType scopeType, ContextTypes.ContextObject scopeObject)
        {
            // Resets the counter and swaps in a fresh list, so rows from an earlier scope are not
            // mixed into this one.
            Initialize();

            var clusterContext = scopeObject as ContextTypes.ClusterContext;

            if (clusterContext != null)
            {
                AddCluster(clusterContext);
                try
                {
                    // Without this lock, an early reply could take the counter to zero and publish
                    // a partial list while later nodes are still being started.
                    _globalLock.EnterWriteLock();
                    foreach (var id in clusterContext.NodeIds)
                        GetHost(id);
                }
                finally
                {
                    _globalLock.ExitWriteLock();
                }
            }
        }

        private void Initialize()
        {
            System.Threading.Interlocked.Exchange(ref _hostcount, 0);
            lock (_lock)
            {
                _obj = new List<Dictionary<string, object>>();
            }
        }

        private void GetHost(Guid guid)
        {
            System.Threading.Interlocked.Increment(ref _hostcount);
            // The Guid is written in its default string form inside quotes.
            var cmd = "Get-SCVMHost -ID \"" + guid + "\"";
            // A retry count of 2 lets an empty result be requested up to two more times before
            // HostsCallback runs.
            var task = new PsTask<Microsoft.SystemCenter.VirtualMachineManager.Host>(HostsCallback, 2, cmd);
            task.Start();
        }

        private void HostsCallback(IEnumerable<Microsoft.SystemCenter.VirtualMachineManager.Host> results, Microsoft.VirtualManager.Utils.ErrorInfo error)
        {
            try
            {
                try
                {
                    _globalLock.EnterReadLock();
                    // Materialises the results once, reusing an array when one is passed.
                    var hostCollection = results as Microsoft.SystemCenter.VirtualMachineManager.Host[] ?? results.ToArray();
                    // An error or an empty result adds no row, but the reply still counts toward
                    // completion below.
                    if (hostCollection.Any() && error == null)
                    {
                        ProcessPsResult(hostCollection);
                    }
                    // Only the reply that brings the counter to zero publishes, and only when this
                    // handler is still current, so a superseded cluster scope does not overwrite a
                    // newer one.
                    if (System.Threading.Interlocked.Decrement(ref _hostcount) == 0
                        && (Owner == null || Owner.CurrentHandler == this))
                    {
                        CylenoTaskManager.SetCurrentScope(_obj);
                    }
                }
                finally
                {
                    _globalLock.ExitReadLock();
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine($"An exception was raised in GetHostsCallback() - { ex.Message}\n{ex.StackTrace}");
            }
        }

        private void ProcessPsResult(Microsoft.SystemCenter.VirtualMachineManager.Host[] hostCollection)
        {
            foreach (var t in hostCollection)
            {
                if (t != null)
                {
                    var gbs = t.TotalMemory / (1024d * 1024d * 1024d);
                    AddHost(t, gbs);
                }
            }
        }

        private void AddCluster(ContextTypes.ClusterContext cluster)
        {
            lock (_lock)
            {
                // Skips adding the row when a row with the same cluster name is already present.
                if (!_obj.Any(d => d.Keys.Contains(VC.HVTMProperties.ClusterName.ToString())
                                                        && d[VC.HVTMProperties.ClusterName.ToString()].ToString() == cluster.ClusterName))
                {
                    _obj.Add(new Dictionary<string, object>
                            {
                                {VC.HVTMProperties.ClusterName.ToString(),cluster.ClusterName}
                            });
                }
            }
        }

        private void AddHost(Microsoft.SystemCenter.VirtualMachineManager.Host hcont, double f)
        {
            lock (_lock)
            {
                // Deduplicates by host name, so a node reported more than once yields a single
                // row.
                if (!_obj.Any(d => d.Keys.Contains(VC.HVTMProperties.Host.ToString())
                                                    && d[VC.HVTMProperties.Host.ToString()].ToString() == hcont.Name))
                {
                    _obj.Add(new Dictionary<string, object>
                    {
                        {VC.HVTMProperties.Host.ToString(), hcont.Name},
                        {VC.HVTMProperties.Memory.ToString(), f},
                        {VC.HVTMProperties.Processor.ToString(), $"{""} {hcont.ProcessorSpeed / 1000.0:F2} @ GHz"},
                        {VC.HVTMProperties.Core.ToString(), hcont.CoresPerCPU},
                        {VC.HVTMProperties.Logical.ToString(), hcont.LogicalProcessorCount},
                        {VC.HVTMProperties.Cluster.ToString(), ""}
                    });
                }
            }
        }
    }
}
