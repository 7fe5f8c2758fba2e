/*
 * Connects a VimClient to a FullTarget and exposes it through VIDataAccess, which casts the opaque
 * object ids it receives to ManagedObjectReference. VIDataAccess starts vApp power-on and
 * power-off tasks and reports a task's state as a TaskStatus with a message. Disposing a
 * VIConnection disconnects its client.
 */
using System;
using VimApi60;

namespace ixtaNex.CmdServer.VIClientManagement
{
    public class VIDataAccess : IDataAccess
    {
        private ixtaNex.Collectors.VimClient client;

        public VIDataAccess(ixtaNex.Collectors.VimClient client)
        {
            this.client = client;
        }

        public object PowerOnVApp(object serviceId)
        {
            // A serviceId that is not a ManagedObjectReference makes this cast throw
            // InvalidCastException.
            return client.PowerOnVApp_Task((ManagedObjectReference)serviceId);
        }
        public object PowerOffVApp(object serviceId, bool force)
        {
            return client.PowerOffVApp_Task((ManagedObjectReference)serviceId, force);
        }

        public void GetTaskCurrentStatus(object taskId, out TaskStatus status, out string message)
        {
            // Reads the task's "info" property from the server every time this is called.
            TaskInfo taskInfo = (TaskInfo)client.getObjectProperty((ManagedObjectReference)taskId, "info");
            message = string.Empty;
            // The cast maps TaskInfoState to TaskStatus by underlying numeric value, so the two
            // enums must keep matching values.
            if(taskInfo != null)
                status = (TaskStatus)taskInfo.state;
            else
            {
                status = TaskStatus.Error;
                message = @"Task info is null";
            }
            // Later assignments win: an error message replaces the progress text, and progress
            // replaces the empty default.
            if(taskInfo != null && taskInfo.progressSpecified)
                message = taskInfo.progress.ToString();
            if(taskInfo != null && taskInfo.state == TaskInfoState.error)
                message = taskInfo.error.localizedMessage;
        }
    }
    public class VIConnection : IDisposable
    {
        private ixtaNex.Collectors.FullTarget fullTarget;
        /// <summary>
        /// This is typed as object and cast at each use, which is why Disconnect checks its runtime
        /// type.
        /// </summary>
        private object client;

        public VIConnection(ixtaNex.Collectors.FullTarget target)
        {
            fullTarget = target;
        }
        public IDataAccess Connect()
        {
            try
            {
                // The field is set before connect runs, so if connect throws, a later Disconnect
                // still calls disconnect on this client.
                client = new ixtaNex.Collectors.VimClient();
                ((ixtaNex.Collectors.VimClient)client).connect(fullTarget.target);
                return new VIDataAccess((ixtaNex.Collectors.VimClient)client);
            }
            catch (ApplicationException)
            {
                // ApplicationException passes through unchanged, while any other exception is
                // wrapped with a "Connection failure" prefix.
                throw;
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Connection failure, " + ex.Message, ex);
            }
        }
        /// <summary>
        /// Does nothing when Connect was never called.
        /// </summary>
        public void Disconnect()
        {
            if (client != null)
            {
                if (client as ixtaNex.Collectors.VimClient != null)
                    ((ixtaNex.Collectors.VimClient)client).disconnect();
                else
                    throw new ApplicationException("Unknown target. Can not discconnect.");
            }
        }

        /// <summary>
        /// This is an explicit interface implementation, so Dispose is reachable only through
        /// IDisposable, for example from a using block.
        /// </summary>
        void IDisposable.Dispose()
        {
            Disconnect();
        }
    }
}
