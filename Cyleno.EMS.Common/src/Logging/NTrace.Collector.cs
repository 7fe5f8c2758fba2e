using System;
using System.Diagnostics;
using System.Text;

namespace Cyleno.EMS.Common.Logging
{
    /// <summary>
    /// The names under which the collector (023-025) calls NTrace. Its levels keep the same
    /// scale: 0 always, 1 error, 2 warning, 3 info, 4 debug.
    /// </summary>
    public static partial class NTrace
    {
        public const int ERROR = traceError;
        public const int DEBUG1 = traceVerbose;
        public const int DEBUG2 = traceVerbose;
        public const int LEVEL_ERROR = traceError;
        public const int LEVEL_ERRORS = traceError;
        public const int LEVEL_WARN = traceWarning;
        public const int LEVEL_BASIC = traceInfo;
        public const int LEVEL_INFO = traceInfo;
        public const int LEVEL_NORMAL = traceInfo;
        public const int LEVEL_CONFIG = traceVerbose;
        public const int LEVEL_FINE = traceVerbose;
        public const int LEVEL_DEBUG = traceVerbose;
        public const int LEVEL_DEBUGGING = traceVerbose;
        public const int LEVEL_VERBOSE = traceVerbose;

        public enum Level
        {
            Med = traceInfo,
            High = traceVerbose,
            Error = traceError,
            Info = traceInfo,
            Verbose = traceVerbose,
            Debug = traceVerbose
        }

        public enum EventLevel
        {
            Error = traceError
        }

        public enum SeverityLevel
        {
            error = traceError,
            info = traceInfo,
            debug = traceVerbose
        }

        public static void post(Level level, string codeModule, string msg)
        {
            PostInternal((int)level, codeModule, msg);
        }

        public static void post(EventLevel level, string codeModule, string msg)
        {
            PostInternal((int)level, codeModule, msg);
        }

        public static void post(SeverityLevel level, string codeModule, string msg)
        {
            PostInternal((int)level, codeModule, msg);
        }

        public static void post(TraceLevel level, string codeModule, string msg)
        {
            PostInternal((int)level, codeModule, msg);
        }

        /// <summary>
        /// An error with its message code, e.g. "VP032".
        /// </summary>
        public static void error(string code, string codeModule, string msg)
        {
            PostInternal(traceError, codeModule, code + " " + msg);
        }

        /// <summary>
        /// An error about one monitored target (025's Target), named by its ToString.
        /// </summary>
        public static void error(string code, string codeModule, object target, string msg)
        {
            PostInternal(traceError, codeModule, code + " [" + target + "] " + msg);
        }

        /// <summary>
        /// An error with the arguments of the event it goes with, e.g. SV060 with the days left.
        /// </summary>
        public static void error(string code, string codeModule, string msg, string arg0, string arg1, string arg2)
        {
            PostInternal(traceError, codeModule, code + " " + msg + " (" + arg0 + ", " + arg1 + ", " + arg2 + ")");
        }

        /// <summary>
        /// The messages of the exception and its inner exceptions.
        /// </summary>
        public static string getMessage(Exception e)
        {
            StringBuilder sb = new StringBuilder(e.Message);
            for (Exception inner = e.InnerException; inner != null; inner = inner.InnerException)
            {
                sb.Append(" -> ").Append(inner.Message);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Lines that are always written, whatever the trace level.
        /// </summary>
        public static void tombstone(params string[] lines)
        {
            foreach (string line in lines)
            {
                PostInternal(traceAlways, "TOMB", line);
            }
        }

        /// <summary>
        /// Opens appName.log in logDir and starts writing at the Verbose level.
        /// </summary>
        public static void setupTrace(string appName, string logDir)
        {
            SetupTrace(appName, logDir, appName + ".log");
            EnableLogging(Severity.Verbose);
        }

        /// <summary>
        /// Rolls the log once it has reached sizeLimit bytes; true when it rolled.
        /// </summary>
        public static bool checkLogSize(int sizeLimit)
        {
            if (_objTrace == null)
                return false;
            _objTrace.BufferedTrace = true;
            try
            {
                return CheckLogSize(sizeLimit);
            }
            finally
            {
                _objTrace.BufferedTrace = false;
            }
        }

        public static int getTraceLevel()
        {
            return _severityThreshold;
        }
    }
}
