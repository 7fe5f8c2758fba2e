/*
 * Three task states with aliases: Initialize and Pending equal Created, and Running equals
 * Accepted.
 */
namespace Cyleno.EMS.ClientAPI
{   
        public enum TaskStatus
        {
            Created,
            Accepted,
            Completed,
            Initialize = Created,
            Pending = Created,
            Running = Accepted
        }
   
}
