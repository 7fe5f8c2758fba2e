// Stand-in for the Operations Manager agent's performance data item: one sampled value of a
// counter instance, for a managed entity and a rule.
using System;
using System.Globalization;
using System.Xml;
using Microsoft.EnterpriseManagement.HealthService;

namespace Microsoft.EnterpriseManagement.Mom.Modules.DataItems.Performance
{
    /// <summary>
    /// Stores one counter sample, set once by the constructor, and writes each property as its own
    /// element inside the base's DataItem wrapper, with the time in UTC and the value
    /// round-trippable in invariant culture.
    /// </summary>
    [MonitoringDataType]
    public class MOMPerfDataItem : DataItemBase
    {
        public MOMPerfDataItem(DateTime timeSampled, string objectName, string counterName, string instanceName, bool isNull,
            double value, string managedEntityId, string ruleId)
        {
            TimeSampled = timeSampled;
            ObjectName = objectName;
            CounterName = counterName;
            InstanceName = instanceName;
            IsNull = isNull;
            Value = value;
            ManagedEntityId = managedEntityId;
            RuleId = ruleId;
        }

        public DateTime TimeSampled { get; private set; }
        public string ObjectName { get; private set; }
        public string CounterName { get; private set; }
        public string InstanceName { get; private set; }
        public bool IsNull { get; private set; }
        public double Value { get; private set; }
        public string ManagedEntityId { get; private set; }
        public string RuleId { get; private set; }

        public override string DataItemTypeName
        {
            get { return "System.Performance.Data"; }
        }

        protected override void GenerateItemXml(XmlWriter writer)
        {
            writer.WriteElementString("TimeSampled", XmlConvert.ToString(TimeSampled, XmlDateTimeSerializationMode.Utc));
            writer.WriteElementString("ObjectName", ObjectName);
            writer.WriteElementString("CounterName", CounterName);
            writer.WriteElementString("InstanceName", InstanceName);
            writer.WriteElementString("IsNull", XmlConvert.ToString(IsNull));
            writer.WriteElementString("Value", Value.ToString("R", CultureInfo.InvariantCulture));
            writer.WriteElementString("ManagedEntityId", ManagedEntityId);
            writer.WriteElementString("RuleId", RuleId);
        }
    }
}
