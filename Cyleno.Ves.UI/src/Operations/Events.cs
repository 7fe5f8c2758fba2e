/*
 * Fetches activity log entries through a session-bound invoker, filtered by the request's severity
 * flags and time range. It then sorts them in memory by the requested column and direction and
 * maps them into plain result objects with a count. JsonEventParams carries both the filter and
 * the sort choice.
 */
using Cyleno.EMS.ClientAPI;
using System.Collections.Generic;
using System;
using System.Web.UI.WebControls;
using Cyleno.EMS.ClientApi.Ext.View;
using System.Diagnostics;

namespace Cyleno.Ves.UI.Operations
{
    public class Events : WebServerOperations
    {
        public JsonEventResult GetEvents(JsonEventParams p)
        {
            var filter = new ActivityLogFilter()
            {
                Error = p.error,
                Warning = p.warning,
                Information = p.information,
                From = p.from,
                To = p.to
            };
            
            DynamicInvoker<ManagerDataContract> invoker = new DynamicInvoker<ManagerDataContract>(this.VemClientSession);
            // List.Sort is unstable, so entries with equal keys may change relative order.
            List<ActivityLogEntry> result = invoker.Scripting.GetActivityLog(filter);
           

            // Any dir other than exactly "ASC" sorts descending.
            SortDirection direction = (p.dir == "ASC") ? SortDirection.Ascending : SortDirection.Descending;
            switch (p.sort)
            {
                case "time":
                    // Descending swaps the arguments of DateTime.Compare rather than negating the
                    // result.
                    result.Sort((x, y) => (direction == SortDirection.Ascending ? DateTime.Compare(x.Time, y.Time) : DateTime.Compare(y.Time, x.Time)));
                    break;
                // Example: ascending with types 1 and 2 gives -(1-2) = 1, so 2 sorts before 1.
                case "type":
                    // Ascending here puts the larger numeric entry type first, the reverse of the
                    // other columns.
                    result.Sort((x, y) => (direction == SortDirection.Ascending ? -(x.Type - y.Type) : -(y.Type - x.Type)));
                    break;
                case "message":
                    // Ordinal comparison is case-sensitive and culture-independent, so "B" sorts
                    // before "a".
                    result.Sort((x, y) => (direction == SortDirection.Ascending ? string.Compare(x.Message, y.Message, StringComparison.Ordinal) : string.Compare(y.Message, x.Message, StringComparison.Ordinal)));
                    break;
                // An unknown sort key keeps the order the server returned.
                default:
                    break;
            }

            // ConvertAll replaces this empty list with one JsonEvent per entry, keeping the sorted
            // order.
            var data = new List<JsonEvent>();
            data = result.ConvertAll<JsonEvent>((ActivityLogEntry e) =>
            {
                return new JsonEvent() { time = e.Time, type = e.Type, message = e.Message };
            });
            // totalCount equals the full list length because no paging is done here.
            return new JsonEventResult() { data = data, totalCount = result.Count };
        }
    }

    public class JsonEvent
    {
        public DateTime time;
        public EventLogEntryType type;
        public string message;
    }

    public class JsonEventResult
    {
        public List<JsonEvent> data;
        public int totalCount;
    }

    /// <summary>
    /// The flags and from/to only build the server filter, while dir and sort only drive the
    /// in-memory sort.
    /// </summary>
    public class JsonEventParams
    {
        public bool error;
        public bool warning;
        public bool information;
        public DateTime from;
        public DateTime to;
        public string dir;
        public string sort;
    }
}
