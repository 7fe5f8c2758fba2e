// Stand-in for the Operations Manager data warehouse: its stored procedures run over the in-memory
// management group. Those of performance data, state history and maintenance mode that the
// dashboards call are answered from the group's performance samples, state changes and
// maintenance windows; the licence procedures of the product (service availability, performance
// forecast) always refuse; any other procedure returns the rows that the data file gives it
// (<StoredProcedure Name="...">, ManagementGroupStore.cs), and one it does not name does not exist.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.EnterpriseManagement.Common;

namespace Microsoft.EnterpriseManagement.Warehouse
{
    public class StoredProcedureParameter
    {
        public StoredProcedureParameter(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }
        public object Value { get; private set; }
    }

    public class StoredProcedureParameterCollection : Collection<StoredProcedureParameter>
    {
    }

    public class DataWarehouse
    {
        const string NotLicensed = "The product is not licensed for this management group: ";
        readonly EnterpriseManagementGroup _group;

        internal DataWarehouse(EnterpriseManagementGroup group)
        {
            _group = group;
        }

        public ResultSet GetDataWarehouseData(string storedProcedureName, StoredProcedureParameterCollection parameters)
        {
            return GetDataWarehouseData(storedProcedureName, parameters, 0);
        }

        public ResultSet GetDataWarehouseData(string storedProcedureName, StoredProcedureParameterCollection parameters, int timeout)
        {
            var store = _group.Store;
            Func<string, object> p = name => parameters.Where(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)).Select(x => x.Value).FirstOrDefault();
            List<object[]> rows;
            lock (store)
                switch (storedProcedureName.Substring(storedProcedureName.IndexOf('.') + 1).ToLowerInvariant())
                {
                    case "cyleno_ve_checkserviceavailability":
                        store.StoredProcedureResults.TryGetValue(storedProcedureName, out rows);
                        return new ResultSet(rows != null && rows.Count > 0 ? rows
                            : new List<object[]> { new object[] { NotLicensed, "licensing", "http://localhost/licensing" } });
                    case "cyleno_ve_widget_performanceforecastget":
                        return new ResultSet(new[] { new object[] { new XElement("PerformanceForecast",
                            new XElement("LicenseCheck", new XAttribute("Succeed", false), new XAttribute("Message", NotLicensed + "capacity planning"))).ToString() } });
                    case "cyleno_systemcenter_visualization_library_stategetbymanagedentityandmonitor":
                        {
                            var objects = Ids(p("ContainerManagedEntityXml"));
                            var monitors = Ids(p("ContainerMonitorXml"));
                            DateTime start = Time(p("StartTime")), end = Time(p("EndTime"));
                            return new ResultSet(store.StateChanges.Where(c => objects.Contains(c.ObjectId) && monitors.Contains(c.MonitorId) && c.Time >= start && c.Time <= end)
                                .Select(c => new object[] { c.ObjectId, c.MonitorId, c.OldState, c.NewState, c.Time }));
                        }
                    case "cyleno_systemcenter_visualization_library_maintenancemodegetbymanagedentity":
                        {
                            var objects = Ids(p("ContainerManagedEntityXml"));
                            DateTime start = Time(p("StartTime")), end = Time(p("EndTime"));
                            return new ResultSet(store.Maintenance.Where(m => objects.Contains(m.ObjectId) && m.Start <= end && (m.End == null || m.End >= start))
                                .Select(m => new object[] { m.ObjectId, m.Start, m.End.HasValue ? (object)m.End.Value : DBNull.Value }));
                        }
                    case "cyleno_systemcenter_visualization_library_perfgetbymanagedentityandrule":
                        {
                            var objects = Ids(p("ContainerManagedEntityXml"));
                            var rules = XElement.Parse((string)p("ContainerRuleXml")).Elements().Select(e => e.Value.Trim()).ToList();
                            DateTime start = Time(p("StartTime")), end = Time(p("EndTime"));
                            var last = Convert.ToInt32(p("NumberOfLastPoints") ?? int.MaxValue);
                            return new ResultSet(store.PerformanceSamples
                                .Where(s => objects.Contains(s.ObjectId) && s.Time >= start && s.Time <= end && rules.Any(r => IsRule(store, s.Rule, r)))
                                .GroupBy(s => new { s.ObjectId, s.Rule, s.InstanceName })
                                .SelectMany(g => g.OrderByDescending(s => s.Time).Take(last))
                                .Select(s => new object[] { s.ObjectId, RuleId(store, s.Rule), s.ObjectName, s.CounterName, s.InstanceName, s.Time, s.Value }));
                        }
                    case "microsoft_systemcenter_visualization_library_topnentitiesbyperfget":
                        {
                            var averages = Samples(store, p("ScopedContainerEntityListXml"), Time(p("StartTime")), Time(p("EndTime")), p)
                                .GroupBy(s => new { s.ObjectId, s.ObjectName, s.CounterName, s.InstanceName })
                                .Select(g => new object[] { g.Key.ObjectId, ManagementGroupStore.DisplayName(store.Get(g.Key.ObjectId)), g.Average(s => s.Value), g.Key.ObjectName, g.Key.CounterName, g.Key.InstanceName });
                            var bottom = Convert.ToInt32(p("ReturnBottomEntities") ?? 0) != 0;
                            averages = bottom ? averages.OrderBy(r => (double)r[2]) : averages.OrderByDescending(r => (double)r[2]);
                            return new ResultSet(averages.Take(Convert.ToInt32(p("NumEntities") ?? int.MaxValue)).ToList());
                        }
                    case "cyleno_systemcenter_visualization_library_performancecounterlistbymanagedentityusingcontainerme":
                        // Rows: object, counter and instance name, PerfRuleInstanceRowId, object id, path and display name.
                        return new ResultSet(Samples(store, p("ContainerManagedEntityXml"), Time(p("StartDateTime")), DateTime.MaxValue, p)
                            .Select(s => new { s.ObjectName, s.CounterName, s.InstanceName, RowId = RuleInstanceRowId(store, s), s.ObjectId }).Distinct()
                            .Select(c =>
                            {
                                var name = ManagementGroupStore.DisplayName(store.Get(c.ObjectId));
                                return new object[] { c.ObjectName, c.CounterName, c.InstanceName, c.RowId, c.ObjectId, name, name };
                            }).ToList());
                    case "microsoft_systemcenter_visualization_library_singleperformancedataseriesget":
                        return Points(Series(store, (Guid)p("ManagedEntityGuid"), Convert.ToInt32(p("PerfRuleInstanceRowId"))), p);
                    case "microsoft_systemcenter_visualization_library_getaggregatedperformanceseries":
                        {
                            var sum = Convert.ToInt32(p("AggregationType")) == 2;
                            return Points(XElement.Parse((string)p("SeriesCollectionXml")).Elements()
                                .SelectMany(e => Series(store, Guid.Parse(e.Element("MEId").Value), (int)e.Element("PerfRuleInstanceRowId")))
                                .GroupBy(s => s.Time)
                                .Select(g => new ManagementGroupStore.PerformanceSample { Time = g.Key, Value = sum ? g.Sum(s => s.Value) : g.Average(s => s.Value) }), p);
                        }
                    default:
                        if (!store.StoredProcedureResults.TryGetValue(storedProcedureName, out rows))
                            throw new EnterpriseManagementException("Could not find stored procedure '" + storedProcedureName + "'.");
                        return new ResultSet(rows);
                }
        }

        /// <summary>The ids listed in an XML parameter (its elements' texts).</summary>
        static HashSet<Guid> Ids(object xml)
        {
            return new HashSet<Guid>(XElement.Parse((string)xml).Descendants().Where(e => !e.HasElements).Select(e => Guid.Parse(e.Value.Trim())));
        }

        static DateTime Time(object value)
        {
            return value == null ? DateTime.UtcNow : ((DateTime)value).ToUniversalTime();
        }

        /// <summary>A SQL LIKE pattern (% and _); null or empty matches everything.</summary>
        static Regex Like(object pattern)
        {
            return new Regex("^" + Regex.Escape(string.IsNullOrEmpty((string)pattern) ? "%" : (string)pattern).Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        /// <summary>
        /// The samples, from start to end, of the containers listed in the XML parameter and of the
        /// objects they contain, whose names match ObjectNamePattern, CounterNamePattern and InstanceNamePattern.
        /// </summary>
        static IEnumerable<ManagementGroupStore.PerformanceSample> Samples(ManagementGroupStore store, object containerXml, DateTime start, DateTime end, Func<string, object> p)
        {
            var scope = Ids(containerXml);
            var members = new HashSet<Guid>(scope.SelectMany(id => store.Related(id, null, true).Select(r => r.Id)).Concat(scope));
            Regex objectName = Like(p("ObjectNamePattern")), counterName = Like(p("CounterNamePattern")), instanceName = Like(p("InstanceNamePattern"));
            return store.PerformanceSamples.Where(s => members.Contains(s.ObjectId) && s.Time >= start && s.Time <= end
                && objectName.IsMatch(s.ObjectName ?? "") && counterName.IsMatch(s.CounterName ?? "") && instanceName.IsMatch(s.InstanceName ?? ""));
        }

        /// <summary>The sample's PerfRuleInstanceRowId: a number that its rule and instance name always give.</summary>
        static int RuleInstanceRowId(ManagementGroupStore store, ManagementGroupStore.PerformanceSample sample)
        {
            return BitConverter.ToInt32(ManagementGroupStore.NameId(RuleId(store, sample.Rule) + "/" + sample.InstanceName).ToByteArray(), 0) & int.MaxValue;
        }

        /// <summary>The samples of one series: an object's of one rule instance.</summary>
        static IEnumerable<ManagementGroupStore.PerformanceSample> Series(ManagementGroupStore store, Guid objectId, int ruleInstanceRowId)
        {
            return store.PerformanceSamples.Where(s => s.ObjectId == objectId && RuleInstanceRowId(store, s) == ruleInstanceRowId);
        }

        /// <summary>
        /// The rows {DateTime, CounterValue, DataPointType} of the samples from StartTime to EndTime,
        /// oldest first; more than NumberOfDataPoints (0: any number) are averaged in runs of equal
        /// length to about that many. DataPointType: 1 a sample (raw), 4 an average of several.
        /// </summary>
        static ResultSet Points(IEnumerable<ManagementGroupStore.PerformanceSample> samples, Func<string, object> p)
        {
            DateTime start = Time(p("StartTime")), end = Time(p("EndTime"));
            var points = samples.Where(s => s.Time >= start && s.Time <= end).OrderBy(s => s.Time).ToList();
            var wanted = Convert.ToInt32(p("NumberOfDataPoints") ?? 0);
            var run = Math.Max(1, wanted > 0 ? (points.Count + wanted - 1) / wanted : 1);
            return new ResultSet(Enumerable.Range(0, (points.Count + run - 1) / run).Select(i => points.Skip(i * run).Take(run).ToList())
                .Select(r => new object[] { r[0].Time, r.Average(s => s.Value), r.Count == 1 ? 1 : 4 }).ToList());
        }

        static Guid RuleId(ManagementGroupStore store, string rule)
        {
            var element = store.RuleOf(rule);
            return element != null ? element.Id : ManagementGroupStore.NameId(rule);
        }

        /// <summary>Whether the sample's rule is the one given by id or name.</summary>
        static bool IsRule(ManagementGroupStore store, string sampleRule, string rule)
        {
            Guid id;
            return Guid.TryParse(rule, out id) ? RuleId(store, sampleRule) == id : string.Equals(sampleRule, rule, StringComparison.OrdinalIgnoreCase);
        }
    }
}
