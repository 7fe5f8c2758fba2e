/*
 * A read-only task record; its key member ID maps to the remote property "TaskId", and Status uses
 * TaskStatus.
 */
using System;

namespace Cyleno.EMS.ClientAPI
{
    [DataContractClass("RALVOVEL_Task")]
    public interface TaskDataContract : IContract
    {
        [Id("TaskId")]
        string ID { get; }

        [Property("TaskName")]
        string TaskName { get; }

        [Property("Arguments")]
        String[] Arguments { get; }

        [Property("Result")]
        String Result { get; }

        [Property("Status")]
        TaskStatus Status { get; }                
    }
}
