namespace Cyleno.EMS.Core
{
    /// <summary>
    /// This enum is obsolete.
    /// It is only used for v3.0 legacy.
    /// </summary>
    public enum LockKind
    {
        /// <summary>
        /// Lock kind is either shared read or exclusive write.
        /// </summary>
        READ,
        WRITE
    }
}
