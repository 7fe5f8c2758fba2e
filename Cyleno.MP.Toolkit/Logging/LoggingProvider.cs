using System.Diagnostics;
using System.Linq;
using Cyleno.EMS.Common.Logging;

namespace Cyleno.MP.Toolkit.Logging
{
    /// <summary>
    /// Hands out loggers that write to the process's trace listeners (System.Diagnostics.Trace),
    /// each line under its category's short name. Logging counts as enabled once a listener other
    /// than the default one is registered (in code or in the application's configuration file).
    /// </summary>
    public sealed class LoggingProvider
    {
        public static LoggingProvider Instance { get; } = new LoggingProvider();

        LoggingProvider()
        {
        }

        public bool IsLoggingEnabled
        {
            get { return Trace.Listeners.Cast<TraceListener>().Any(l => !(l is DefaultTraceListener)); }
        }

        public ILogger GetLogger(ITid tid)
        {
            return new Logger(tid.ShortName);
        }

        /// <summary>
        /// A logger for an object: an ITid names its own category, any other object its type.
        /// </summary>
        public ILogger GetLogger(object owner)
        {
            var tid = owner as ITid;
            return tid != null ? GetLogger(tid) : new Logger(owner.GetType().Name);
        }

        sealed class Logger : ILogger
        {
            readonly string _category;

            public Logger(string category)
            {
                _category = category;
            }

            public void WriteLine(string message)
            {
                Trace.WriteLine(message, _category);
            }
        }
    }
}
