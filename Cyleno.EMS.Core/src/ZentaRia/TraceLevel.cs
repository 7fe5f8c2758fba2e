using Cyleno.EMS.Common.Logging;

namespace Cyleno.ZentaRia
{
    /// <summary>
    /// NTrace levels under the names the Hyper-V discovery uses.
    /// </summary>
    internal static class TraceLevel
    {
        public const int error = NTrace.traceError;
        public const int info = NTrace.traceInfo;
    }
}
