/*
 * Schedules a topology rebuild task on the server for chosen collectors, or for every registered
 * collector when none are given, and reports one RebuildTopologyTask per target. Process fetches
 * the collectors, builds a result object per target, checks existing server tasks with the rebuild
 * name, creates tasks where needed and writes every result. A result goes from None to Failed when
 * the collector is unknown or task creation reports an error, to InProgress when a matching task
 * is running, or to Sucsess when CreateTask runs without error.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using Cyleno.EMS.ClientAPI;
using Cyleno.Psves.Helpers;

namespace Cyleno.Psves
{
    /// <summary>
    /// Rebuild Collection Topology task status
    /// </summary>
    public enum RebuildTopologyTaskStatus
    {
        /// <summary>
        /// Rebild Collector Topology task status
        /// </summary>
        None = 0,
        /// <summary>
        /// Task is rebuilding in progress
        /// </summary>
        InProgress = 1,
        /// <summary>
        /// Task is successfully scheduled
        /// </summary>
        Sucsess = 2,
        /// <summary>
        /// Task scheduling was failed
        /// </summary>
        Failed = 3,
    }

    /// <summary>
    /// Rebuild task storage type
    /// </summary>
    public sealed class RebuildTopologyTask
    {
        /// <summary>
        /// Null when no registered collector matched the requested id; then only the constructor's
        /// Failed state and the fallback name are used.
        /// </summary>
        private CollectorDataContract _collector;

        internal RebuildTopologyTask(string collectorId, CollectorDataContract collector)
        {
            RebuildTaskStatus = RebuildTopologyTaskStatus.None;
            Details = string.Empty;

            // An unknown id is marked Failed here, and ForceRebuidTasks skips Failed entries, so
            // CreateTask and SetTaskStatus never see a null collector.
            if (collector == null)
            {
                Details = "No registed collector was found.";
                RebuildTaskStatus = RebuildTopologyTaskStatus.Failed;
            }

            _collector = collector;
            // Shows the collector name when found, otherwise the id the user passed.
            Collector = _collector != null ? _collector.Name : collectorId;
        }

        internal void CreateTask(IClApiInterface clApi, IPsvesErrorHandler errorHandler)
        {
            // Set before the call so the error callback below can overwrite it with Failed.
            RebuildTaskStatus = RebuildTopologyTaskStatus.Sucsess;
            clApi.GetInvoker<TaskDataContract>("CreateTask", new CustomErrorHandler(((err, terminating) =>
            {
                RebuildTaskStatus = RebuildTopologyTaskStatus.Failed;
                Details = err.Exception.Message;
                if (errorHandler != null)
                {
                    // The error is passed on as non-terminating, so the other collectors are still
                    // processed.
                    errorHandler.HandleError(err, false);
                }
            })))
                .Arg("taskName", RebuildCollectorTopology.RebuildTopologyTaskName)
                .Arg("arguments", _collector.Guid)
                .Invoke();
        }
        
        internal void SetTaskStatus(IList<TaskDataContract> tasks)
        {
            if (_collector == null)
            {
                return;
            }

            // A task belongs to this collector when its first argument equals the collector Guid,
            // the same value CreateTask passes as arguments.
            TaskDataContract collectorTask = tasks.FirstOrDefault(task => string.Equals(_collector.Guid, task.Arguments.At(0, null)));

            // Only a Running task blocks a new one; any other status leaves None, so a new task
            // gets created.
            if (collectorTask != null && collectorTask.Status == Cyleno.EMS.ClientAPI.TaskStatus.Running)
            {
                RebuildTaskStatus = RebuildTopologyTaskStatus.InProgress;
                Details = "Rebuild is already in progress.";
            }
        }

        /// <summary>
        /// Gets Rebuild Topology task status
        /// </summary>
        public RebuildTopologyTaskStatus Status
        {
            get
            {
                return RebuildTaskStatus;
            }
        }

        /// <summary>
        /// Gets collector name for what the rebuild topology task is created for
        /// </summary>
        public string Collector
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets status description
        /// </summary>
        public string Description 
        { 
            get{
                // Every status other than Sucsess uses the failure text plus Details, e.g.
                // InProgress reads "Failed to rebuild topology. Rebuild is already in progress."
                return RebuildTaskStatus == RebuildTopologyTaskStatus.Sucsess ?
                    "Rebuild topology was successfully scheduled." :
                    "Failed to rebuild topology. " + Details;
            }
        }
        internal string Details {get;set;}
        internal RebuildTopologyTaskStatus RebuildTaskStatus{get;set;}
    }
    
    /// <summary>
    /// Recalculate monitored objects for all registered collectors
    /// </summary>
    [Cmdlet("Invoke", "RebuildTopology", DefaultParameterSetName = "LocalhostServerParamSet")]
    public sealed class RebuildCollectorTopology : CommonConnectionParametersCmdlet
    {
        /// <summary>
        /// Used both as the name of created tasks and, ignoring case, to pick existing ones.
        /// </summary>
        internal const string RebuildTopologyTaskName = "rebuildtopology";

        [Parameter(Mandatory=false, Position = 0, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNullOrEmpty]
        public string[] CollectorId { get; set; }

        protected override void Process()
        {
            IList<CollectorDataContract> collectors = ExecutionContext.ClApiInterface.GetInstances<CollectorDataContract>();
            List<RebuildTopologyTask> rebuildTasks = CreateRebuildTopologyTasks(collectors);
            rebuildTasks = ForceRebuidTasks(rebuildTasks);
            WriteTestResult(rebuildTasks);
        }

        private List<RebuildTopologyTask> CreateRebuildTopologyTasks(IList<CollectorDataContract> collectors)
        {
            var out_tasks = new List<RebuildTopologyTask>(collectors.Count);
            // With ids given there is one result per id, unknown ones included; ids are compared
            // to Guid case-sensitively.
            if (CollectorId != null)
            {
                for (int i = 0; i < CollectorId.Length; i++)
                {
                    out_tasks.Add(new RebuildTopologyTask(CollectorId[i], collectors.FirstOrDefault(coll => coll.Guid.Equals(CollectorId[i]))));
                }
            }
            else
            {
                // Without ids every registered collector gets a result.
                for (int i = 0; i < collectors.Count; i++)
                {
                    out_tasks.Add(new RebuildTopologyTask(collectors[i].Guid, collectors[i]));
                }
            }

            return out_tasks;
        }

        private List<RebuildTopologyTask> ForceRebuidTasks(List<RebuildTopologyTask> rebuildTasks)
        {
            // The server task list is read once, so tasks created later in the loop do not change
            // what SetTaskStatus sees for the remaining entries.
            TaskDataContract[] rebuildCollectorTopologyTasks = ExecutionContext.ClApiInterface.GetInstances<TaskDataContract>()
                .Where(task => RebuildTopologyTaskName.Equals(task.TaskName, StringComparison.OrdinalIgnoreCase));

            for (int i = 0; i < rebuildTasks.Count; i++)
            {
                // Failed entries have no collector record, so no status check or task creation is
                // tried for them.
                if (rebuildTasks[i].Status == RebuildTopologyTaskStatus.Failed)
                {
                    continue;
                }

                rebuildTasks[i].SetTaskStatus(rebuildCollectorTopologyTasks);

                // Still None means no running task was found, so a new one is created.
                if (rebuildTasks[i].Status == RebuildTopologyTaskStatus.None)
                {
                    rebuildTasks[i].CreateTask(ExecutionContext.ClApiInterface, ErrorHandler);
                }
            }

            return rebuildTasks;
        }

        private void WriteTestResult(List<RebuildTopologyTask> rebuildTasks)
        {
            for (int i = 0; i < rebuildTasks.Count; i++)
            {
                // Every result is written, including Failed and InProgress ones.
                WriteObject(rebuildTasks[i]);
            }
        }
    }
}
