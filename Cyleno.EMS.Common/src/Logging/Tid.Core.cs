namespace Cyleno.EMS.Common.Logging
{
    /// <summary>
    /// Trace levels as the enterprise manager's client API names them.
    /// </summary>
    public sealed partial class Tid
    {
        public const int Error = NTrace.traceError;
        public const int Info = NTrace.traceInfo;

        public static class TidValues
        {
            public const int Trace = NTrace.traceVerbose;
            public const int Verbose = NTrace.traceVerbose;
        }
    }
}
