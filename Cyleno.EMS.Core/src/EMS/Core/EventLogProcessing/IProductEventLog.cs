using System;
using System.Diagnostics;

namespace Cyleno.EMS.Core.EventLogProcessing
{
    public interface IEvent
    {
        EventLogEntryType Type { get; }
        /// <summary>
        /// EventId
        /// </summary>
        long MessageId { get; }
        /// <summary>
        /// Formatted string parameters
        /// </summary>
        object[] Params { get; }
        /// <summary>
        /// Hands the event to the log.
        /// </summary>
        void Send();
    }

    /// <summary>
    /// Each product uses its own event log file
    /// </summary>
    public interface IProductEventLog
    {
        /// <summary> Notifies about something important </summary>
        void LogEvent(IEvent eventToLog);

        /// <summary>
        /// Log and source names used when writing entries.
        /// </summary>
        string Name { get; } // event log name
        string Source { get; } // event log source
    }
}
