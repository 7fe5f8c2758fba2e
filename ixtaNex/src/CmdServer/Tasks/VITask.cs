/*
 * Defines the task contract and the base class for commands run against a VI server. A subclass's
 * Execute starts a server-side operation through dataAccess and stores its id in taskId.
 * Execute(bool) can then poll that id until it leaves the queued and running states, and
 * disconnects afterwards. While polling it raises events carrying the originating pipe and command
 * packet, so listeners can report progress. Dispose also disconnects.
 */
using System;
using ixtaNex;
using ixtaNex.CmdServer;
using ixtaNex.Ipc;
using ixtaNex.CmdServer.VIClientManagement;
using System.Threading;

namespace ixtaNex.CmdServer.Tasks
{
    public interface ITask
    {
        void Execute();
    }
    
    public abstract class VITask : ITask, IDisposable
    {
        private IpcPipe pipe;
        private CmdPacket cmdPacket;

        protected VIConnection viConnection;
        protected IDataAccess dataAccess;
        protected object taskId;

        /// <summary>
        /// Event data that carries the request's pipe and command packet together with the task
        /// status and message.
        /// </summary>
        public class TaskEventArgs : EventArgs
        {
            private IpcPipe pipe;
            private CmdPacket cmdPacket;
            private TaskStatus status;
            private string message;

            public TaskEventArgs(IpcPipe pipe, CmdPacket cmdPacket, TaskStatus status, string message)
            {
                this.pipe = pipe;
                this.cmdPacket = cmdPacket;
                this.status = status;
                this.message = message;
            }

            public IpcPipe Pipe
            {
                get
                {
                    return pipe;
                }
            }

            public CmdPacket CmdPacket
            {
                get
                {
                    return cmdPacket;
                }
            }

            public TaskStatus Status
            {
                get
                {
                    return status;
                }
            }

            public string Message
            {
                get
                {
                    return message;
                }
            }
        }

        public delegate void VITaskEventHandler(object sender, TaskEventArgs e);
        public event VITaskEventHandler TaskQueued;
        public event VITaskEventHandler TaskRunning;
        public event VITaskEventHandler TaskFailed;

        /// <summary>
        /// Leaves pipe and packet null, so events raised by such a task carry a null Pipe and
        /// CmdPacket.
        /// </summary>
        public VITask()
        {
        }

        public VITask(IpcPipe pipe, CmdPacket cmdPacket)
        {
            this.pipe = pipe;
            this.cmdPacket = cmdPacket;
        }
        
        protected virtual void OnTaskQueued(TaskEventArgs e)
        {
            if (TaskQueued != null)
            {
                TaskQueued(this, e);
            }
        }

        protected virtual void OnTaskRunning(TaskEventArgs e)
        {
            if (TaskRunning != null)
            {
                TaskRunning(this, e);
            }
        }

        protected virtual void OnTaskFailed(TaskEventArgs e)
        {
            if (TaskFailed != null)
            {
                TaskFailed(this, e);
            }
        }

        public abstract void Execute();
        
        /// <summary>
        /// Runs Execute, optionally waits, then disconnects. It returns false when not waiting,
        /// even if the operation will succeed, and otherwise returns WaitForCompletion's result. If
        /// Execute throws, the disconnect here is skipped and only Dispose closes the connection.
        /// </summary>
        public virtual bool Execute(bool waitCompletion)
        {
            bool retVal = false;

            Execute();                
                
            if (waitCompletion)
            {
                retVal = WaitForCompletion();
            }

            // disconnect the VI Client connection object
            viConnection.Disconnect();

            return retVal;
        }

        /// <summary>
        /// Polls the status every 2 seconds. It first loops while the task is Queued, raising
        /// TaskQueued each round, then while it is Running, raising TaskRunning. Each loop ends
        /// only when the server reports a different status. Returns false only for Error, after
        /// raising TaskFailed; Success or any other status returns true.
        /// </summary>
        public virtual bool WaitForCompletion()
        {
            TaskStatus taskStatus;
            string taskMessage;

            dataAccess.GetTaskCurrentStatus(taskId, out taskStatus, out taskMessage);

            while (taskStatus == TaskStatus.Queued)
            {
                // the task is still queued for some reason
                OnTaskQueued(new TaskEventArgs(pipe, cmdPacket, taskStatus, taskMessage));

                // wait for some time to check task for completion again
                Thread.Sleep(2000);

                dataAccess.GetTaskCurrentStatus(taskId, out taskStatus, out taskMessage);
            }

            // in this point, task is running or completed
            string runningMessage = "Task running..";
            while (taskStatus == TaskStatus.Running)
            {
                // A non-empty message is shown as a percentage, so "50" gives "Task running
                // [50%]..". An empty message appends a dot to the previous text, so the first
                // empty round yields "Task running...".
                if (!String.IsNullOrEmpty(taskMessage))
                {
                    runningMessage = String.Format("Task running [{0}%]..", taskMessage);
                }
                else
                {
                    runningMessage += ".";
                }

                // the task is still running
                OnTaskRunning(new TaskEventArgs(pipe, cmdPacket, taskStatus, runningMessage));

                // wait for some time to check the task for completion again
                Thread.Sleep(2000);

                dataAccess.GetTaskCurrentStatus(taskId, out taskStatus, out taskMessage);
            }

            // in this point, task can be succeeded or failed
            // or may be no information about it in VI Client 
            // (the VI server has been reinitialize, or whatever) -> this shoud not to be treated as error!
            if (taskStatus == TaskStatus.Error)
            {
                // TaskFailed carries the server's message, not the running text.
                OnTaskFailed(new TaskEventArgs(pipe, cmdPacket, taskStatus, taskMessage));

                return false;
            }
            
            return true;
        }

        /// <summary>
        /// Disconnects only when a connection was created, so disposing a task whose Execute never
        /// ran does nothing.
        /// </summary>
        public void Dispose()
        {
            if (viConnection != null)
            {
                viConnection.Disconnect();
            }
        }
    }
}
