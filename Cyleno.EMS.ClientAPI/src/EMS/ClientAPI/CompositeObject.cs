using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Cyleno.EMS.ClientAPI
{
    /// <summary>
    /// A provider method result built on the server as values under slash-separated paths, such as
    /// "Collector/Name" or "__ReturnValue/0/Jobs/Count", and read back by path on the client.
    /// </summary>
    [Serializable]
    public sealed class CompositeObject
    {
        private readonly Dictionary<string, object> m_entries = new Dictionary<string, object>();

        public CompositeObject(string typeName)
        {
            TypeName = typeName;
        }

        public string TypeName { get; private set; }

        public void AddStringEntry(string path, string value)
        {
            m_entries[path] = value;
        }

        public void AddIntEntry(string path, int value)
        {
            m_entries[path] = value;
        }

        public void AddArrayEntry<T>(string path, T[] values)
        {
            m_entries[path] = values;
        }

        public T Get<T>(string path)
        {
            return (T)m_entries[path];
        }
    }

    /// <summary>
    /// Selects activity log entries by type and by time range.
    /// </summary>
    [Serializable]
    public sealed class ActivityLogFilter
    {
        public bool Error { get; set; }

        public bool Warning { get; set; }

        public bool Information { get; set; }

        public DateTime From { get; set; }

        public DateTime To { get; set; }
    }

    [Serializable]
    public sealed class ActivityLogEntry
    {
        public ActivityLogEntry(EventLogEntryType type, DateTime time, string message)
        {
            Type = type;
            Time = time;
            Message = message;
        }

        public EventLogEntryType Type { get; private set; }

        public DateTime Time { get; private set; }

        public string Message { get; private set; }
    }
}
