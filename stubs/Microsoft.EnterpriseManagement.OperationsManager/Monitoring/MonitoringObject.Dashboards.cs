// Stand-in for the Operations Manager SDK (dashboard data providers, 021): the classes, properties,
// health state and maintenance mode of a monitoring object; monitor states; performance data with
// their values (from the management group's performance samples); the criteria of objects and of
// performance data.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;

namespace Microsoft.EnterpriseManagement.Monitoring
{
    public enum HealthState
    {
        Uninitialized = 0,
        Success = 1,
        Warning = 2,
        Error = 3
    }

    public partial class PartialMonitoringObject
    {
        public Guid LeastDerivedNonAbstractManagementPackClassId
        {
            get { return GetLeastDerivedNonAbstractClass().Id; }
        }

        /// <summary>The object's class and the classes it derives from.</summary>
        public IList<Guid> ManagementPackClassIds
        {
            get { return Class.Lineage.Select(c => c.Id).ToList(); }
        }

        public IList<ManagementPackClass> GetClasses()
        {
            return Class.Lineage.ToList();
        }

        public bool TryGetProperty(Guid propertyId, out EnterpriseManagementSimpleObject property)
        {
            var definition = Class.Lineage.SelectMany(c => c.Properties).FirstOrDefault(p => p.Id == propertyId);
            property = definition == null ? null : new EnterpriseManagementSimpleObject(this, definition);
            return property != null;
        }

        public bool TryGetProperty(ManagementPackClass managementPackClass, string propertyName, out EnterpriseManagementSimpleObject property)
        {
            var definition = Class.IsA(managementPackClass.Id) ? managementPackClass.FindProperty(propertyName) : null;
            property = definition == null ? null : new EnterpriseManagementSimpleObject(this, definition);
            return property != null;
        }

        /// <summary>The worst state of its monitors now.</summary>
        public HealthState HealthState
        {
            get
            {
                var store = ManagementGroup.Store;
                var now = DateTime.UtcNow;
                lock (store)
                    return (HealthState)store.StateChanges.Where(c => c.ObjectId == Id).Select(c => c.MonitorId).Distinct()
                        .Select(m => (int)store.StateAt(Id, m, now)).DefaultIfEmpty(0).Max();
            }
        }

        public bool InMaintenanceMode
        {
            get
            {
                lock (ManagementGroup.Store)
                    return ManagementGroup.Store.InMaintenance(Id, DateTime.UtcNow);
            }
        }
    }

    public class MonitoringState
    {
        internal MonitoringState(Guid monitoringObjectId, Guid monitorId, HealthState healthState)
        {
            MonitoringObjectId = monitoringObjectId;
            MonitorId = monitorId;
            HealthState = healthState;
        }

        public Guid MonitoringObjectId { get; private set; }
        public Guid MonitorId { get; private set; }
        public HealthState HealthState { get; private set; }
    }

    /// <summary>The samples of one counter instance that a rule collected for an object.</summary>
    public class MonitoringPerformanceData
    {
        readonly List<ManagementGroupStore.PerformanceSample> _samples;

        internal MonitoringPerformanceData(ManagementGroup managementGroup, ManagementGroupStore.ObjectRecord record, ManagementPackRule rule, string ruleName,
            string objectName, string counterName, string instanceName, List<ManagementGroupStore.PerformanceSample> samples)
        {
            MonitoringObjectId = record.Id;
            MonitoringObjectPath = ManagementGroupStore.DisplayName(record);
            RuleId = rule != null ? rule.Id : ManagementGroupStore.NameId(ruleName);
            RuleDisplayName = rule != null ? rule.DisplayName : ruleName;
            ObjectName = objectName;
            CounterName = counterName;
            InstanceName = instanceName;
            _samples = samples;
        }

        public Guid MonitoringObjectId { get; private set; }
        public string MonitoringObjectPath { get; private set; }
        public Guid RuleId { get; private set; }
        public string RuleDisplayName { get; private set; }
        public string ObjectName { get; private set; }
        public string CounterName { get; private set; }
        public string InstanceName { get; private set; }

        public double? LastSampledValue
        {
            get { return _samples.Count == 0 ? (double?)null : _samples[_samples.Count - 1].Value; }
        }

        /// <summary>The values sampled from start to end (UTC), oldest first.</summary>
        public IList<MonitoringPerformanceDataValue> GetValues(DateTime startTime, DateTime endTime)
        {
            return _samples.Where(s => s.Time >= startTime.ToUniversalTime() && s.Time <= endTime.ToUniversalTime())
                .Select(s => new MonitoringPerformanceDataValue(s.Time, s.Value)).ToList();
        }

        public MonitoringPerformanceDataValueReader GetValueReader(DateTime startTime, DateTime endTime)
        {
            return new MonitoringPerformanceDataValueReader(GetValues(startTime, endTime));
        }
    }

    public class MonitoringPerformanceDataValue
    {
        internal MonitoringPerformanceDataValue(DateTime timeSampled, double? sampleValue)
        {
            TimeSampled = timeSampled;
            SampleValue = sampleValue;
        }

        public DateTime TimeSampled { get; private set; }
        public double? SampleValue { get; private set; }
    }

    public sealed class MonitoringPerformanceDataReader : IDisposable
    {
        readonly IList<MonitoringPerformanceData> _items;
        int _position = -1;

        internal MonitoringPerformanceDataReader(IList<MonitoringPerformanceData> items)
        {
            _items = items;
        }

        public bool Read()
        {
            return ++_position < _items.Count;
        }

        public MonitoringPerformanceData GetMonitoringPerformanceData()
        {
            return _items[_position];
        }

        public void Dispose()
        {
        }
    }

    public sealed class MonitoringPerformanceDataValueReader : IDisposable
    {
        readonly IList<MonitoringPerformanceDataValue> _items;
        int _position = -1;

        internal MonitoringPerformanceDataValueReader(IList<MonitoringPerformanceDataValue> items)
        {
            _items = items;
        }

        public bool Read()
        {
            return ++_position < _items.Count;
        }

        public MonitoringPerformanceDataValue GetMonitoringPerformanceDataValue()
        {
            return _items[_position];
        }

        public void Dispose()
        {
        }
    }

    /// <summary>A criteria on objects of a class (or of classes derived from it).</summary>
    public class MonitoringObjectCriteria : QueryCriteria
    {
        public MonitoringObjectCriteria(string criteria, ManagementPackClass managementPackClass) : base(criteria)
        {
            ManagementPackClass = managementPackClass;
        }

        internal ManagementPackClass ManagementPackClass { get; private set; }
    }

    public class MonitoringPerformanceDataCriteria : QueryCriteria
    {
        public MonitoringPerformanceDataCriteria(string criteria) : base(criteria)
        {
        }
    }
}
