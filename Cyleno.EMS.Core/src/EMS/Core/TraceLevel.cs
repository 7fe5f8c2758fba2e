/*
 * Gives NTrace's trace levels local names in two forms. TraceLevel calls the verbose level Debug,
 * while Static.TraceLvl calls it Verbose and has no error level. Because the values are const, the
 * compiler copies them into the calling code.
 */
using Cyleno.EMS.Common.Logging;

namespace Cyleno.EMS.Core
{
    /// <summary>
    /// NTrace levels under the names the working state uses.
    /// </summary>
    internal static class TraceLevel
    {
        public const int Error = NTrace.traceError;
        public const int Warning = NTrace.traceWarning;
        public const int Info = NTrace.traceInfo;
        public const int Debug = NTrace.traceVerbose;
    }

    internal static class Static
    {
        internal static class TraceLvl
        {
            public const int Warning = NTrace.traceWarning;
            public const int Info = NTrace.traceInfo;
            public const int Verbose = NTrace.traceVerbose;
        }
    }
}
