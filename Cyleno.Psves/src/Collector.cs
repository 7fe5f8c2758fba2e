/*
 * Wraps server collector records for PowerShell output and implements four cmdlets that list
 * collectors, list one collector's monitoring jobs, move a collector to another monitoring group
 * and move jobs between collectors, all through ExecutionContext.ClApiInterface. Get-Collector and
 * Move-Collector build a Collector and call ResolveDependencies, which makes two more server calls
 * for workflow counts and effective settings. The load percentage and the settings list depend on
 * that call having run first. Move-Collector turns the structured reply of SetCollectorMonGroup
 * into restriction objects. Move-CollectorJobs gathers piped jobs across records and acts once at
 * the end, after dropping jobs already on the destination.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using Cyleno.EMS.ClientAPI;
using Cyleno.Psves.Helpers;

namespace Cyleno.Psves
{
    public sealed class Collector : DCWrapper<CollectorDataContract>, IClientObject<Collector>, ICollectorSettignsContainer
    {
        /// <summary>
        /// Set by ResolveDependencies from index 0 of the GetWorkflowData reply; 0 until then.
        /// </summary>
        private int _workflowCount;
        /// <summary>
        /// Set by ResolveDependencies from index 1 of the same reply; 0 until then.
        /// </summary>
        private int _workflowsPerCollector;
        /// <summary>
        /// Set by ResolveDependencies and null until then, so GetEffectiveSettings must not be
        /// called before it.
        /// </summary>
        private ObjectProperty[]  _effectiveSettings;

        internal Collector(CollectorDataContract collector) : 
            base(collector)
        {
        }

        public int MonitoringLoadPercentage
        {
            get{
                int workflowCount = this._workflowCount, workflowsPerCollector = this._workflowsPerCollector;
                // The ratio is rounded to two decimals (Math.Round default, midpoint to even)
                // before scaling, so the result is a whole percent. Example: 7 of 20 gives 0.35,
                // then 35; 1 of 3 gives 0.33, then 33; 30 of 20 gives 150, so values above 100 are
                // possible.
                return Convert.ToInt32(Math.Round((double)workflowCount / (double)workflowsPerCollector, 2) * 100.0);
            }
        }

        public override string ToString()
        {
            // Output shows the collector by its Guid rather than its name.
            return GetData().Guid;
        }

        /// <summary>
        /// Must run before MonitoringLoadPercentage or GetEffectiveSettings are read, since both
        /// use fields only this method fills. Both server calls key on the wrapped collector's
        /// Guid.
        /// </summary>
        public Collector ResolveDependencies(PipelineExecutionContext executionContext)
        {
            int[] collectorWorkflowData = executionContext.ClApiInterface.GetInvoker<CollectorDataContract>("GetWorkflowData").Arg("collectorId", GetData().Guid).Invoke<int[]>();
            // The reply must hold at least two entries, because indexes 0 and 1 are read next.
            executionContext.OwnerCmdlet.DebugLog.Assert(collectorWorkflowData != null && collectorWorkflowData.Length >= 2, "Invalid workflowData", true);
            this._workflowCount = collectorWorkflowData[0];
            this._workflowsPerCollector = collectorWorkflowData[1];
            // Each ObjectSettingDataContract from the server becomes one ObjectProperty, in reply
            // order.
            this._effectiveSettings = executionContext.ClApiInterface.GetInvoker<CollectorDataContract>("GetEffectiveSetting")
                .Arg("collectorId", GetData().Guid)
                .Invoke<ObjectSettingDataContract[]>()
                .SelectToArray(setting => { return new ObjectProperty(setting); });
            // Returning this lets callers construct, resolve and write the object in one
            // expression.
            return this;
        }

        IList<ObjectProperty> ICollectorSettignsContainer.GetEffectiveSettings()
        {
            // A new list is built from the array, so callers can change the list without altering
            // the stored settings.
            return new List<ObjectProperty>(_effectiveSettings);
        }
    }

    /// <summary>
    /// Provide output of all registered collectors
    /// </summary>
    [Cmdlet("Get", "Collector", DefaultParameterSetName = "LocalhostServerParamSet")]
    public sealed class GetCollector : CommonConnectionParametersCmdlet
    {
        /// <summary>
        /// Wildcard matching for Include ignores case.
        /// </summary>
        private IncludeParameter m_include = new IncludeParameter(WildcardOptions.IgnoreCase);

        [ValidateNotNullOrEmpty]
        [Parameter(Mandatory = false, Position = 0)]
        public string[] Include
        {
            get
            {
                return (m_include.Wildcard);
            }

            set
            {
                // The patterns are handed to m_include, which the getter and Process then use.
                m_include.InitParameter(value);
            }
        }

        [Parameter]
        public SwitchParameter SelectByName { get; set; }

        /// <summary>
        /// Executes GetCollector operation
        /// Reads collectors at VES
        /// </summary>
        protected override void Process()
        {
            IList<CollectorDataContract> collectors = ExecutionContext.ClApiInterface.GetInstances<CollectorDataContract>();
            foreach (CollectorDataContract collectorDataContract in collectors)
            {
                // With SelectByName the patterns match the collector's Name, otherwise its Guid.
                if (m_include.Match(SelectByName ? collectorDataContract.Name : collectorDataContract.Guid))
                {
                    // Each match costs two extra server calls through ResolveDependencies before
                    // it is written.
                    WriteObject(new Collector(collectorDataContract).ResolveDependencies(ExecutionContext));
                }
            }
        }
    }

    /// <summary>
    /// Get CollectorJobs
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "CollectorJobs", DefaultParameterSetName = "LocalhostServerParamSet")]
    public sealed class GetCollectorJobs : CommonConnectionParametersCmdlet
    {
        private IncludeParameter m_include = new IncludeParameter(WildcardOptions.IgnoreCase);

        [Parameter(Mandatory = true, Position = 0, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNullEmptyOrWhiteSpace]
        public string CollectorId { get; set; }
        [ValidateNotNullOrEmpty]
        [Parameter(Mandatory = false, Position = 1)]
        public string[] Include
        {
            get
            {
                return (m_include.Wildcard);
            }

            set
            {
                m_include.InitParameter(value);
            }
        }
        protected override void Process()
        {
            // The reply is an array of composite objects whose fields are read by slash-separated
            // paths.
            CompositeObject[] jobs = ExecutionContext.ClApiInterface.GetInvoker<CollectorDataContract>("GetCollectorJobs")
                .Arg("collectorId", CollectorId)
                .Invoke<CompositeObject[]>();

            for (int i = 0; i < jobs.Length; i++)
            {
                string jobFullName = jobs[i].Get<string>("JobFullName");

                // Only jobs whose JobFullName matches an Include pattern are output.
                if( m_include.Match(jobFullName))
                {
                    // CollectorId comes from the cmdlet parameter, while CollectorName and the
                    // counts come from the job record.
                    var collectorJob = new MonitoringJob(jobFullName)
                    {
                        CollectorId = CollectorId,
                        CollectorName = jobs[i].Get<string>("Collector/Name"),
                        Sockets = jobs[i].Get<int>("Sockets"),
                        MonitoredObjects = new MonitoredObjects()
                        {
                            Clusters = jobs[i].Get<int>("MonitoredObjects/Clusters"),
                            Hosts = jobs[i].Get<int>("MonitoredObjects/Hosts"),
                            VMs = jobs[i].Get<int>("MonitoredObjects/VMs"),
                            Datastores = jobs[i].Get<int>("MonitoredObjects/Datastores"),
                        }
                    };

                    WriteObject(collectorJob);
                }
            }
        }
    }

    /// <summary>
    /// Moves collector to another monitoring group
    /// </summary>
    [Cmdlet(VerbsCommon.Move, "Collector", DefaultParameterSetName = "LocalhostServerParamSet")]
    public sealed class MoveCollector : CommonConnectionParametersCmdlet
    {
        [Parameter(Mandatory = true,
            Position = 0,
            ValueFromPipeline = true,
            ValueFromPipelineByPropertyName = true)]
        [TrimWriteSpaceDecorator]
        [ValidateNotNullEmptyOrWhiteSpace]
        public string CollectorId { get; set; }

        [Parameter(Mandatory = true, Position = 1)]
        [ValidateNotNullEmptyOrWhiteSpace]
        [TrimWriteSpaceDecorator]
        public string NewMonitoringGroup { get; set; }

        /// <summary>
        /// Executes MoveCollector operation
        /// Change collector MonitoringGroup
        /// </summary>
        protected override void Process()
        {
            // The selector resolves CollectorId to a single collector record; its MonitoringGroup
            // and Guid are used below.
            var collectorDc = ExecutionContext.ClApiInterface.GetInstances<CollectorDataContract>(new ClApiCollectorSelector(CollectorId), ErrorHandler);
            ExecutionContext.ClApiInterface.GetInstances<MonGroupDataContract>(new ClApiMonGroupSelector(NewMonitoringGroup), ErrorHandler);
            // Being in the same group only raises a warning; SetCollectorMonGroup is still
            // invoked.
            if( NewMonitoringGroup.Equals(collectorDc.MonitoringGroup, StringComparison.OrdinalIgnoreCase) )
            {
                WriteWarning(string.Format("Selected collector already in '{0}' monitoring group.", NewMonitoringGroup));
            }

            // The reply lists any restrictions that apply to the move, and Parse turns it into
            // objects.
            var jobRestrictions = ExecutionContext.ClApiInterface.GetInvoker<CollectorDataContract>("SetCollectorMonGroup", ErrorHandler)
                .Arg("collectorId", CollectorId)
                .Arg("monGroup", NewMonitoringGroup)
                .Invoke<CompositeObject>();

            // The collector is resolved after SetCollectorMonGroup has been invoked, and every
            // restriction shares this one Collector as its TargetObject.
            var moveRestrictions = Parse(jobRestrictions, new Collector(collectorDc).ResolveDependencies(ExecutionContext));

            // One warning covers all restrictions; each restriction is then written as its own
            // object.
            if (moveRestrictions.Length > 0)
            {
                WriteWarning("Cannot move collector to destination Monitoring Group '" + NewMonitoringGroup + "'");
            }

            for (int i = 0; i < moveRestrictions.Length; i++)
            {
                WriteObject(moveRestrictions[i]);
            }
        }

        /// <summary>
        /// The reply is read by path: "__ReturnValue/Type" equal to "None" means no restrictions,
        /// otherwise "__ReturnValue/Length" gives the count and entries sit at "__ReturnValue/0",
        /// "__ReturnValue/1" and so on.
        /// </summary>
        private JobMoveRestriction[] Parse(CompositeObject restrictionsObj, Collector collector)
        {
            // Stays the shared empty array when Type is "None", so callers can check Length
            // without a null test.
            JobMoveRestriction[] out_restrictions = EmptyArray<JobMoveRestriction>.Instance;
            string type = restrictionsObj.Get<string>("__ReturnValue/Type");
            if (type != "None")
            {
                int cnt = restrictionsObj.Get<int>("__ReturnValue/Length");
                out_restrictions = new JobMoveRestriction[cnt];
                for (int i = 0; i < cnt; i++)
                {
                    // Example: entry 1, job 0 is read from "__ReturnValue/1/Jobs/0/FullName".
                    string s = "__ReturnValue/" + i;
                    string vmwareServer = restrictionsObj.Get<string>(s + "/TargetName");
                    string clusterName = restrictionsObj.Get<string>(s + "/NodeName");
                    var clusterSplitRestriction = new ClusterJobsSplitAcrossMonitoringGroups(collector, clusterName, vmwareServer);
                    int jobsCount = restrictionsObj.Get<int>(s + "/Jobs/Count");
                    clusterSplitRestriction.Jobs = new string[jobsCount];
                    for (int j = 0; j < jobsCount; j++)
                    {
                        // FullName arrives as a string array and is joined with "/"; parts "a",
                        // "b", "c" become "a/b/c".
                        clusterSplitRestriction.Jobs[j] = string.Join("/", restrictionsObj.Get<string[]>(s + "/Jobs/" + j + "/FullName"));
                    }
                    out_restrictions[i] = clusterSplitRestriction;
                }
            }

            return out_restrictions;
        }
    }

    /// <summary>
    /// Restriction reported by Move-Collector for one cluster node, carrying the target name, node
    /// name and full names of the affected jobs.
    /// </summary>
    public sealed class ClusterJobsSplitAcrossMonitoringGroups : JobMoveRestriction
    {
        internal ClusterJobsSplitAcrossMonitoringGroups(Collector collector, string clusterName, string vmwareServerName)
            : base("ClusterJobsSplitAcrossMonitoringGroupsRestriction")
        {
            ClusterName = clusterName;
            TargetObject = collector;
            VMwareServer = vmwareServerName;

            // Description is fixed text; the per-restriction details are in the properties.
            Description = "This Collector is monitoring Host(s) which are part of Cluster. As Cluster Jobs cannot be split across Monitoring Groups, to move this Collector either.";
        }

        public string VMwareServer { get; internal set; }
        public string ClusterName { get; internal set; }
        public string[] Jobs { get; internal set; }
    }

    /// <summary>
    /// Moves collector jobs
    /// </summary>
    [Cmdlet(VerbsCommon.Move, "CollectorJobs", DefaultParameterSetName = "LocalhostServerParamSet")]
    public sealed class MoveCollectorJobs : CommonConnectionParametersCmdlet
    {
        [ValidateNotNullOrEmpty]
        [Parameter(Mandatory = true, ValueFromPipeline = true, Position = 0)]
        public MonitoringJob[] Jobs
        {
            // The getter returns a copy of the gathered list.
            get { return m_jobsToMove.ToArray(); }
            // Appends rather than replaces, so jobs piped over several records are gathered before
            // EndProcess runs.
            set { m_jobsToMove.AddRange(value); }
        }

        [Parameter(Mandatory = true, Position = 1)]
        [TrimWriteSpaceDecorator]
        [ValidateNotNullEmptyOrWhiteSpace]
        public string Collector { get; set; }


        [Parameter]
        public SwitchParameter Force { get; set; }

        private List<MonitoringJob> m_jobsToMove = new List<MonitoringJob>();

        /// <summary>
        /// Runs once after all pipeline input, so every gathered job goes into at most one
        /// MoveMonitoringJobs call.
        /// </summary>
        protected override void EndProcess()
        {
            var destinatioCollector = ExecutionContext.ClApiInterface.GetInstances<CollectorDataContract>(new ClApiCollectorSelector(Collector), ErrorHandler);

            List<MonitoringJob> alreadyOnDest;
            // Jobs whose CollectorId equals the destination Guid are split into alreadyOnDest and
            // only named in a warning.
            List<MonitoringJob> jobs = ExcludeJobsThatAlreadyOnDestCollector(destinatioCollector.Guid, out alreadyOnDest);
            if (alreadyOnDest.Count > 0)
            {
                WriteWarning("Following jobs cannot be moved, because it is already on destionation collector:"
                            + Environment.NewLine + string.Join(Environment.NewLine, alreadyOnDest.SelectToArray(job => { return job.Name; })));
            }

            if (jobs.Count > 0)
            {
                WriteObject("Following jobs prepered to be moved:");
                jobs.ForEach(job => WriteObject(new { name = job.Name, source = job.CollectorName, destination = destinatioCollector.Name }));

                // Force skips the prompt; without it the user must confirm before the server call.
                if (Force || ShouldContinue(string.Empty, "Confirm operation for selected items?"))
                {
                    ClApiMethodInvoker invoker = ExecutionContext.ClApiInterface.GetInvoker<CollectorDataContract>("MoveMonitoringJobs");
                    // The destination is passed as the Collector parameter value, and jobs are
                    // identified by Name.
                    invoker.Arg("destCollector", Collector).Arg("jobs", jobs.SelectToArray(job => { return job.Name; })).Invoke<int>();
                }
            }
        }

        // if( Collector === MonitoringJob.CollectorId ) then exclude it
        private List<MonitoringJob> ExcludeJobsThatAlreadyOnDestCollector(string destCollectorId, out List<MonitoringJob> excludedJobs)
        {
            var jobsToMove = new List<MonitoringJob>(m_jobsToMove.Count);
            excludedJobs = new List<MonitoringJob>();
            for (int i = 0; i < m_jobsToMove.Count; i++)
            {
                // Ordinal and case-sensitive. Example: jobs A on X and B on Y with destination Y
                // give jobsToMove [A] and excludedJobs [B].
                if (!destCollectorId.Equals(m_jobsToMove[i].CollectorId, StringComparison.Ordinal))
                {
                    jobsToMove.Add(m_jobsToMove[i]);
                    continue;
                }

                excludedJobs.Add(m_jobsToMove[i]);
            }
            return jobsToMove;
        }
    }
}
