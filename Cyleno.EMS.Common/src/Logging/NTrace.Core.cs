/*
 * Maps the enterprise manager's level names onto NTrace's 0 to 4 scale and adds post overloads
 * that take a Severity or Level with a module given as a string, Tid or ITid. Each overload casts
 * the level to int and passes it on with the module name, to PostInternal for a string message or
 * to PostInternalOnDemand for a Func<string> message.
 */
using System;

namespace Cyleno.EMS.Common.Logging
{
    /// <summary>
    /// The names under which the enterprise manager (030) calls NTrace, on the same scale:
    /// 0 always, 1 error, 2 warning, 3 info, 4 debug.
    /// </summary>
    public static partial class NTrace
    {
        /// <summary>
        /// level0 to level4 follow the scale one to one, so level4 is the most detailed.
        /// </summary>
        public const int level0 = traceAlways;
        public const int level1 = traceError;
        public const int level2 = traceWarning;
        public const int level3 = traceInfo;
        public const int level4 = traceVerbose;

        public const int SEVERITY_RELEASE = traceAlways;
        public const int SEVERITY_CRITICAL = traceError;
        public const int SEVERITY_IMPORTANT = traceWarning;
        public const int SEVERITY_NORMAL = traceInfo;
        public const int SEVERITY_TRACE = traceVerbose;
        /// <summary>
        /// SEVERITY_TURBO shares the verbose level with SEVERITY_TRACE, as the scale has no level
        /// above verbose.
        /// </summary>
        public const int SEVERITY_TURBO = traceVerbose;

        public const int SeverityError = traceError;
        public const int SeverityDebug = traceVerbose;

        public static void post(Severity severity, string codeModule, string msg)
        {
            // Severity members hold the same numbers as the trace levels (Always 0 up to Verbose
            // 4), so the cast keeps the level unchanged.
            PostInternal((int)severity, codeModule, msg);
        }

        /// <summary>
        /// A Tid is logged under its SName, while an ITid is logged under its ShortName.
        /// </summary>
        public static void post(Severity severity, Tid codeModule, string msg)
        {
            PostInternal((int)severity, codeModule.SName, msg);
        }

        public static void post(Severity severity, ITid codeModule, string msg)
        {
            PostInternal((int)severity, codeModule.ShortName, msg);
        }

        public static void post(Severity severity, Tid codeModule, Func<string> msg)
        {
            // The message arrives as a Func<string> and goes to PostInternalOnDemand instead of
            // PostInternal.
            PostInternalOnDemand((int)severity, codeModule.SName, msg);
        }

        public static void post(Level level, ITid codeModule, string msg)
        {
            PostInternal((int)level, codeModule.ShortName, msg);
        }

        public static void post(Level level, Tid codeModule, string msg)
        {
            PostInternal((int)level, codeModule.SName, msg);
        }

        public static void post(Level level, Tid codeModule, Func<string> msg)
        {
            PostInternalOnDemand((int)level, codeModule.SName, msg);
        }
    }

    /// <summary>
    /// Trace levels under a short name.
    /// </summary>
    public static class LVL
    {
        /// <summary>
        /// Same value as NTrace.ERROR and level1.
        /// </summary>
        public const int ERROR = NTrace.traceError;
    }
}
