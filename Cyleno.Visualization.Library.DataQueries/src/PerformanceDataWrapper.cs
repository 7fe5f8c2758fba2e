/*
 * Copies the entries of one performance data object into typed read-only fields at construction
 * and keeps the source object as DataObject.
 */
#nullable restore
#pragma warning disable

using Microsoft.EnterpriseManagement.Presentation.DataAccess;
using System;

namespace Cyleno.Visualization.Library.DataQueries
{
    internal sealed class PerformanceDataWrapper
    {
        public readonly string CounterName;
        public readonly string InstanceName;
        public readonly Guid RuleId;
        public readonly string MonitoringObjectId;
        public readonly double? SampledValue;
        public readonly IDataObject DataObject;

        public PerformanceDataWrapper(IDataObject dataObject)
        {
            if (null == dataObject)
            {
                throw new ArgumentNullException(nameof(dataObject));
            }
            this.DataObject = dataObject;
            this.CounterName = dataObject["CounterName"].ToString();
            this.InstanceName = dataObject["InstanceName"].ToString();
            // Throws FormatException if the RuleId entry is not a GUID string.
            this.RuleId = new Guid(dataObject["RuleId"].ToString());
            // Becomes null unless the value is a boxed double, so a boxed int such as 5 also
            // yields null rather than 5.0.
            this.SampledValue = dataObject["SampledValue"] as double?;
            this.MonitoringObjectId = dataObject["MonitoringObjectId"].ToString();
        }
    }
}
