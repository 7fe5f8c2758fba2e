namespace Cyleno.EMS.Common.Logging
{
    /// <summary>
    /// Trace severity; NTrace casts its trace levels (traceAlways..traceVerbose) to it.
    /// </summary>
    public enum Severity
    {
        Always = 0,
        Error = 1,
        Warning = 2,
        Info = 3,
        Verbose = 4,

        // Names the enterprise manager (026, 030) uses.
        Critical = Always,
        ERROR = Error,
        DEBUG = Verbose,
        DETAIL = Verbose,
        Max = Verbose
    }
}
