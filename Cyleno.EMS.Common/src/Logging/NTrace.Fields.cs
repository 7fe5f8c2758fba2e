/*
 * Shared constants and static state for NTrace: lifecycle states, numeric severity levels that
 * line up with TraceLevel, the log file and its listener, and the counter that spaces out log-size
 * checks.
 */
namespace Cyleno.EMS.Common.Logging
{
    using System;
    using System.Diagnostics;
    using System.IO;

    using Cyleno.EMS.Common.Threading;

    public static partial class NTrace
    {
        public const int TRUE = 1;
        public const int FALSE = 0;

        public const int STATE_INITIALLY = 0;
        public const int STATE_CONFIGURED = 1;
        public const int STATE_ENABLED = 2;
        public const int STATE_SWITCH_PENDING = 3;

        public const int traceAlways = 0;
        public const int traceError = 1;
        public const int traceWarning = 2;
        public const int traceInfo = 3;
        public const int traceVerbose = 4;

        private static readonly string NL = Environment.NewLine;

        private static int _severityThreshold = (int)TraceLevel.Verbose;

        private static NTraceListener _objTrace = null;
        private static TraceSwitch _objTraceSwitch = null;

        private static string _appName;
        private static string _logDir;
        private static string _logName;
        private static FileStream _logFile;
        private static string _pathName;
        private static int _iteration = 0;
        /// <summary>
        /// Every 20th post checks the log size; _iteration counts posts toward it.
        /// </summary>
        const int DUMMY_problem = 20;
        /// <summary>
        /// Size in bytes, 20,000,000, at which the log file is rolled.
        /// </summary>
        const int DefaultMaximumLogSize = 20000000;

        private static readonly StateSwitcher _stateSwitcher = new StateSwitcher(STATE_INITIALLY, STATE_SWITCH_PENDING);
    }
}
