/*
 * Exposes in-memory work tasks through the client API as management data. A caller creates a task
 * by name, which TaskServer turns into a RebuildTopoCctor; that constructor parses the arguments
 * and appends a Task to the list it shares with the server. Clients then move a task from
 * Initialize to Accepted to Completed, and completing it removes it from the list. The server and
 * the constructor guard that list with its own SyncRoot, so all their list access goes through one
 * lock. A task accepted 30 minutes or more ago is reset to a fresh Initialize task the next time
 * the server enumerates.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Cyleno.EMS.ClientAPI;
using Cyleno.EMS.ClientAPI.Utils;
using Cyleno.EMS.Common.Logging;
using Cyleno.EMS.Common.Utils;

namespace Cyleno.EMS.Core.ClientAPI
{
    /// <summary>
    /// Answers client API queries and the CreateTask, Accept and Complete calls by looking up and
    /// changing tasks held in the TaskServer. Saving, creating and deleting through the generic
    /// interface throw NotSupportedException.
    /// </summary>
    internal sealed class TaskDataProvider : ContractProvider<TaskDataContract, TaskDataProvider>, IDataProvider
    {
        private WorkingState m_state;

        private String m_dataContractName;

        private ClientSessionImpl m_session;

        private TaskServer m_taskServer;

        public static readonly Tid TID = new Tid(typeof(TaskDataProvider), "TDP");

        public TaskDataProvider(WorkingState state, ClientSessionImpl session, IProxyFactory proxyFactory, TaskServer taskServer)
            : base(proxyFactory)
        {
            Assert.ArgumentNotNull(state, "state");
            m_state = state;
            // The contract name comes from the DataContractClassAttribute on the base class's
            // DataContract type.
            m_dataContractName = ReflexIL.GetAttribute<DataContractClassAttribute>(DataContract).ContractName;
            m_session = session;
            m_taskServer = taskServer;
        }

        #region Overrides of ContractProvider<TaskDataContract,TaskDataProvider>

        /// <summary>
        /// Gives the base class this instance as its data provider.
        /// </summary>
        protected override IDataProvider Provider { get { return this; } }

        #endregion

        #region Implementation of IDataProvider

        public ManagementClass GetInstance(ManagementClass inst)
        {
            var data = MakeProxy(inst);
            // The ID match here ignores case, while Accept and Complete compare IDs with ==.
            var task = m_taskServer.GetOrDefault(t => t.ID.Equals(data.ID, StringComparison.OrdinalIgnoreCase));
            if (task == null)
            {
                ThrowHelper.ThrowClApiInstanceNotFound(data.ID, null);
            }
            return new ManagementData<TaskDataContract>(task);
        }

        public ManagementClass SaveInstance(ManagementClass dataInstance)
        {
            throw new NotSupportedException();
        }

        public ManagementClass CrateInstance(params Object[] args)
        {
            throw new NotSupportedException();
        }

        public void DeleteInstance(ManagementClass instance)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// This is an iterator, so the filter is only parsed once enumeration starts. One record is
        /// reused, and its ManagedObject is swapped for each task before evaluation; callers get a
        /// new ManagementData per match.
        /// </summary>
        public IEnumerable<ManagementClass> Enumerate(String filterExprStr)
        {
            var ep = new ExpressionParser(filterExprStr);
            var excec = new ExpressionExcecutor(ep.Parse());
            var record = new GenericRecord<TaskDataContract>();
            // The server hands back a copied snapshot, so tasks added or removed while this loop
            // runs do not affect it.
            foreach (var task in m_taskServer.Enumerate())
            {
                record.ManagedObject = task;
                if (excec.Evaluate(record))
                {
                    yield return new ManagementData<TaskDataContract>(task);
                }
            }
        }

        public IEnumerable<ManagementClass> Enumerate()
        {
            foreach (var task in m_taskServer.Enumerate())
            {
                yield return new ManagementData<TaskDataContract>(task);
            }
        }
        #endregion

        #region Public/internal methods

        private WorkingState State
        {
            get { return m_state; }
        }

        [ProviderMethod(MethodName = "CreateTask", Static = true)]
        public ManagementData<TaskDataContract> CreateTask(
            [ProviderMethodParameter("taskName")]String taskName,
            [ProviderMethodParameter("arguments")]String arguments)
        {
            Assert.ArgumentNotNullOrEmpty(taskName, "taskName");

            NTrace.post(3, TID, "CreateTask enter, Args: taskName[" + taskName + "], arguments[" + arguments + "]");
            // Only "rebuildtopology" (any case) is accepted, and any other name throws
            // ArgumentException. The arguments must be initialised before Activate, which is the
            // step that adds the task to the server list.
            var cctor = m_taskServer.CreateTask(taskName);
            cctor.InitArgs(arguments);
            cctor.Activate();

            NTrace.post(3, TID, "CreateTask leave.");

            return new ManagementData<TaskDataContract>(cctor.Task);
        }

        [ProviderMethod(MethodName = "Accept", Static = false)]
        public void Accept(ManagementClass self)
        {
            var taskData = MakeProxy(self);
            NTrace.post(3, TID, "Accept enter, TaskName["+taskData.TaskName+"], Arguments[" + String.Join(" ", taskData.Arguments) + "]");

            var task = m_taskServer.GetOrDefault(t => t.ID == taskData.ID);
            if (task == null)
            {
                ThrowHelper.ThrowClApiInstanceNotFound(taskData.ID, null);
            }

            // Only an Initialize task can be accepted; accepting an Accepted or Completed task
            // throws InvalidOperationException.
            task.SetStatus(TaskStatus.Accepted);

            NTrace.post(3, TID, "Accept leave.");
        }

        [ProviderMethod(MethodName = "Complete", Static = false)]
        public void Complete(ManagementClass self)
        {
            var taskData = MakeProxy(self);
            NTrace.post(3, TID, "Complete enter, TaskName[" + taskData.TaskName + "], Arguments[" + String.Join(" ", taskData.Arguments) + "]");

            var task = m_taskServer.GetOrDefault(t => t.ID == taskData.ID);
            if (task == null)
            {
                ThrowHelper.ThrowClApiInstanceNotFound(taskData.ID, null);
            }

            // If the task is not in Accepted state this throws, so the Delete below is skipped and
            // the task stays listed.
            task.SetStatus(TaskStatus.Completed);

            m_taskServer.Delete(task);

            NTrace.post(3, TID, "Complete leave.");
        }

        #endregion
    }

    /// <summary>
    /// Builds a rebuild-topology task whose first argument is a collector GUID, refusing a second
    /// task with the same GUID.
    /// </summary>
    internal sealed class RebuildTopoCctor : ITaskCctor
    {
        internal const String TaskName = "rebuildtopology";
        private bool _initDone;
        private String[] _taskArguments;

        private List<Task> _tasks;
        private readonly object _lock;

        internal RebuildTopoCctor(List<Task> taskList)
        {
            _tasks = taskList;
            // Uses the same SyncRoot as TaskServer, because the list instance is the server's own.
            _lock = ((ICollection)_tasks).SyncRoot;
        }

        public void InitArgs(String args)
        {
            if (args == null)
            {
                throw new ArgumentNullException("args");
            }

            // For example, " g1 extra " becomes ["g1", "extra"]. Two spaces in a row give an empty
            // entry, so "a  b" becomes ["a", "", "b"].
            _taskArguments = SplitArguments(args);
            if (_taskArguments.Length != 1 && String.IsNullOrEmpty(_taskArguments[0]))
            {
                throw new ArgumentException();
            }

            // The first argument is the collector GUID that the duplicate check compares against.
            CollectorGuid = _taskArguments[0];

            var is_task_exist = false;
            lock (_lock)
            {
                // A duplicate is any listed task named "rebuildtopology" whose first argument
                // equals this GUID exactly; case matters here.
                is_task_exist =_tasks.Count(t =>
                    TaskName.Equals(t.TaskName) &&
                    CollectorGuid.Equals(t.Arguments.FirstOrDefault())) > 0;
            }

            if (is_task_exist)
            {
                throw new InvalidOperationException(String.Format(Resources.ClApiTaskExist, TaskName, CollectorGuid));
            }

            _initDone = true;
        }

        public void Activate()
        {
            // Calling Activate before a successful InitArgs throws and adds nothing.
            if (_initDone)
            {
                Task = new Task(TaskName)
                {
                    Arguments = _taskArguments
                };

                lock (_lock)
                {
                    _tasks.Add(Task);
                }
            }
            else
            {
                throw new Exception();
            }
        }

        public Task Task { get; private set; }
        public String CollectorGuid { get; private set; }

        private String[] SplitArguments(String args)
        {
            var tmp_str = args.Trim(' ');
            return tmp_str.Split(' ');
        }
    }

    /// <summary>
    /// Keeps the list of live tasks and serialises every read and write of it under one lock.
    /// </summary>
    internal sealed class TaskServer
    {
        /// <summary>
        /// Accepted tasks become eligible for reset once this much time has passed since
        /// acceptance.
        /// </summary>
        private static readonly TimeSpan _30Min = TimeSpan.FromMinutes(30);

        private readonly object _lock;
        private List<Task> _taskList = new List<Task>();

        internal TaskServer()
        {
            _lock = ((ICollection)_taskList).SyncRoot;
        }

        public ITaskCctor CreateTask(String taskName)
        {
            if (RebuildTopoCctor.TaskName.Equals(taskName, StringComparison.OrdinalIgnoreCase))
            {
                return new RebuildTopoCctor(_taskList);
            }

            // The unknown name is used as the exception message.
            throw new ArgumentException(taskName);
        }

        public Task GetOrDefault(Func<Task, Boolean> selector)
        {
            Task result;

            lock (_lock)
            {
                // The selector runs while the lock is held, so it must not call back into this
                // server.
                result = _taskList.FirstOrDefault(selector);
            }

            return result;
        }

        public void Delete(Task task)
        {
            lock (_lock)
            {
                _taskList.Remove(task);
            }
        }

        public IEnumerable<Task> Enumerate()
        {
            IEnumerable<Task> result;

            lock (_lock)
            {
                for (var i = 0; i < _taskList.Count; i++)
                {
                    var task = _taskList[i];
                    // For example, a task accepted at 10:00 and enumerated at 10:30 or later has
                    // its slot replaced here.
                    if (task.Status == TaskStatus.Accepted && (DateTime.UtcNow - task.AcceptedUtc) >= _30Min)
                    {
                        // The replacement keeps the same TaskId, so its ID string is unchanged,
                        // and it keeps the same arguments. Its status goes back to Initialize, so
                        // it can be accepted again, and it gets a new creation time.
                        var new_task = new Task(task.TaskName, task.TaskId)
                        {
                            Arguments = task.Arguments
                        };
                        _taskList[i] = new_task;
                    }
                }

                // The copy is returned so callers can iterate without holding the lock.
                result = _taskList.ToList();
            }
            return result;
        }
    }

    /// <summary>
    /// A task record that exposes its ID, name, arguments and status through data contract
    /// bindings. It enforces a one-way status sequence: Initialize, then Accepted, then Completed.
    /// </summary>
    [DataContractProvider(typeof(TaskDataContract))]
    internal sealed class Task : TaskDataContract, IContract
    {
        /// <summary>
        /// Task numbers come from a shared counter incremented atomically, so the first task gets
        /// 1, the next 2, and so on.
        /// </summary>
        internal Task(String taskName)
            : this(taskName, Interlocked.Increment(ref TaskNumber))
        {}

        internal Task(String taskName, long taskId)
        {
            TaskId = taskId;
            // The string ID is just the decimal form of TaskId, for example 7 becomes "7".
            ID = TaskId.ToString();
            _taskName = taskName;
            _taskArguments = EmptyArguments;

            _status = TaskStatus.Initialize;

            CreatedUtc = DateTime.UtcNow;
            // MinValue marks a time that has not been reached yet.
            AcceptedUtc = DateTime.MinValue;
            CompletedUtc = DateTime.MinValue;
        }

        /// <summary>
        /// Only two changes are allowed: Initialize to Accepted, which stamps AcceptedUtc, and
        /// Accepted to Completed, which stamps CompletedUtc. Any other change throws, with a
        /// message such as "Initialize&gt;&gt;Completed".
        /// </summary>
        public void SetStatus(TaskStatus status)
        {
            var current_status = _status;

            if (current_status == TaskStatus.Completed)
            {
                throw new InvalidOperationException(current_status + ">>" + status);
            }

            if (current_status == TaskStatus.Initialize && status == TaskStatus.Accepted)
            {
                _status = status;
                AcceptedUtc = DateTime.UtcNow;
                return;
            }

            if (current_status == TaskStatus.Accepted && status == TaskStatus.Completed)
            {
                _status = status;
                CompletedUtc = DateTime.UtcNow;
                return;
            }

            throw new InvalidOperationException(current_status + ">>" + status);
        }

        [DataContractPropertyBinding("TaskId")]
        public String ID { get; private set; }

        [DataContractPropertyBinding("TaskName")]
        public String TaskName { get { return _taskName; } }

        [DataContractPropertyBinding("Arguments")]
        public String[] Arguments { get { return _taskArguments; } internal set { _taskArguments = value; } }

        /// <summary>
        /// Always reports an empty result.
        /// </summary>
        [DataContractPropertyBinding("Result")]
        public String Result { get { return String.Empty; } }

        [DataContractPropertyBinding("Status")]
        public TaskStatus Status { get { return _status; } }

        public DateTime CreatedUtc { get; private set; }

        public DateTime AcceptedUtc { get; private set; }

        public DateTime CompletedUtc { get; private set; }

        public readonly long TaskId;

        private String _taskName;
        private String[] _taskArguments;

        private static readonly String[] EmptyArguments = new String[0];
        private TaskStatus _status;
        private static long TaskNumber = 0;
    }
}
