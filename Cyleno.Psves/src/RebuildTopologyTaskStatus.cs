namespace Cyleno.Psves
{
    /// <summary>
    ///     The overall status of a Rebuild Topology task on a remote VMware server.
    /// </summary>
    public enum RebuildTopologyTaskStatus
    {

        /// <summary>
        ///     Status of the task is unknown or being changed.
        /// </summary>
        None = 0,

        /// <summary>
        ///     The Rebuild Topology task has completed successfully.
        /// </summary>
        Sucsess = 1,

        /// <summary>
        ///     The Rebuild Topology task failed.
        /// </summary>
        Failed = 2,

        /// <summary>
        ///     The Rebuild Topology task is running.
        /// </summary>
        InProgress = 3

    }
}
