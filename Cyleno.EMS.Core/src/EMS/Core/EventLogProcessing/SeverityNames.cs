namespace Cyleno.EMS.Core.EventLogProcessing
{
    /// <summary>
    /// Severity part of an event message identifier
    /// </summary>
    internal enum SeverityNames : long
    {
        /// <summary>
        /// Severity value 0 to 3 forming part of a message identifier.
        /// </summary>
        Success = 0L,
        Informational = 1L,
        Warning = 2L,
        Error = 3L
    }
}
