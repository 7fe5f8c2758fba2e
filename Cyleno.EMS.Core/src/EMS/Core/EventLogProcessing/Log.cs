/*
 * Builds product events from numeric ids and hands them to whichever IProductEventLog the service
 * locator supplies, which writes them to a Windows event log. Each factory method passes its
 * arguments, in order, as the event's insertion strings, and Make derives the entry type from two
 * bits of the id. The factories only build the event; nothing is written until Send is called on
 * it. Write skips the severity lookup, uses the type the caller gives and sends at once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Cyleno.EMS.Core.EventLogProcessing
{
    /// <summary>
    /// The product's events; each is written to the product event log when sent. The entry type
    /// follows the severity bits (31, 30) of the event id.
    /// </summary>
    public static class Log
    {
        public static void Write(long eventId, EventLogEntryType type, params object[] args)
        {
            new Event(eventId, type, args).Send();
        }

        public static IEvent LicenseWillExpireOn(DateTime expirationDate) { return Make(EventId.LICENSE_WILL_EXPIRE_ON, expirationDate); }
        public static IEvent LicenseHasExpired() { return Make(EventId.LICENSE_EXPIRED); }
        public static IEvent LicenseExceeded(int licensed, int allocated, int required) { return Make(EventId.LICENSE_EXCEEDED, licensed, allocated, required); }
        public static IEvent LicenseIsValid() { return Make(EventId.LICENSE_IS_VALID); }
        public static IEvent HyperVLicenseExceeded(int licensed, int allocated, int required) { return Make(EventId.HV_LICENSE_EXCEEDED, licensed, allocated, required); }
        public static IEvent HyperVLicenseIsValid() { return Make(EventId.HV_LICENSE_IS_VALID); }
        public static IEvent MonitoringGroupNoActiveCollectors(string monGroup) { return Make(EventId.NO_COLLECTORS_IN_MONITORINGGROUP, monGroup); }

        public static IEvent CollectorBecameUnreachable(string collector, string displayName, string monGroup, List<string> jobs, string description)
        {
            // A null job list becomes an empty string; otherwise the jobs are joined one per line,
            // so all of them fill a single insertion string.
            return Make(EventId.COLLECTOR_BECAME_UNREACHABLE, collector, displayName, monGroup,
                        string.Join(Environment.NewLine, (IEnumerable<string>)jobs ?? new string[0]), description);
        }

        public static IEvent CollectorHasRecovered(string displayName, string monGroup, string collector)
        {
            return Make(EventId.COLLECTOR_HAS_RECOVERED, displayName, monGroup, collector);
        }

        private static IEvent Make(long eventId, params object[] args)
        {
            // Shifting by 30 and masking with 3 leaves bits 31 and 30 as a value from 0 to 3; an
            // id with only bit 31 of those set gives 2. SeverityNames decides which values mean
            // Error and Warning, and any other value falls through to Information.
            long severity = (eventId >> 30) & 3;
            var type = severity == (long)SeverityNames.Error ? EventLogEntryType.Error
                     : severity == (long)SeverityNames.Warning ? EventLogEntryType.Warning
                     : EventLogEntryType.Information;
            return new Event(eventId, type, args);
        }

        private sealed class Event : IEvent
        {
            public Event(long messageId, EventLogEntryType type, object[] args)
            {
                MessageId = messageId;
                Type = type;
                Params = args;
            }

            public EventLogEntryType Type { get; private set; }
            public long MessageId { get; private set; }
            public object[] Params { get; private set; }

            public void Send()
            {
                // The log service is looked up at each send, so an event sent while no log is
                // registered is neither written nor kept.
                var log = ServiceLocator.GetService<IProductEventLog>();
                if (log != null)
                    log.LogEvent(this);
            }
        }
    }

    /// <summary>
    /// Writes events to a Windows event log; the texts come from the source's message file.
    /// </summary>
    public sealed class ProductEventLog : IProductEventLog
    {
        public ProductEventLog(string name, string source)
        {
            Name = name;
            Source = source;
        }

        public string Name { get; private set; }
        public string Source { get; private set; }

        public void LogEvent(IEvent eventToLog)
        {
            // Category is always 0. Params fill the placeholders of the message that has this
            // MessageId in the source's message file, so the argument order in Log's factories
            // must match that message.
            EventLog.WriteEvent(Source, new EventInstance(eventToLog.MessageId, 0, eventToLog.Type), eventToLog.Params);
        }
    }
}
