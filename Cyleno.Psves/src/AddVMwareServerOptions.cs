namespace Cyleno.Psves
{
    /// <summary>
    /// Possible options for VMware Server add operation.
    /// </summary>
    [System.Flags]
    public enum AddVMwareServerOptions
    {
        /// <summary>
        ///     Represents the default. Server is added to the infrastructure if no errors occur.
        /// </summary>
        None = 0,

        /// <summary>
        ///    Server is added in spite of issues, e.g. avoid integration test (heavy)  
        /// </summary>
        AddEvenIfError = 1 << 0,

        /// <summary>
        /// Ordinal autorescan on after the addition is disabled.
        /// Topology must be reconstructed manually after server has been added with RebuildTopology.  
        /// 
        /// </summary>
        AddDelayed = 1 << 1,
    }
}
