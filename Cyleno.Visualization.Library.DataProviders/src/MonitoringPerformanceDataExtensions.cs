/*
 * Helpers for performance data. They pick a current value, convert a sample into a PerformanceData
 * object with its time and value, and stream samples lazily from a value reader over a time range.
 */
using System;
using System.Collections.Generic;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Monitoring;
using Microsoft.EnterpriseManagement.Presentation.DataAccess;
using System.Linq;
using Cyleno.MP.Toolkit;

namespace Cyleno.Visualization.Library.DataProviders
{
		internal static class MonitoringPerformanceDataExtensions
		{
				private const string PerformanceDataXSD = "xsd://Microsoft.SystemCenter.Visualization.Library!Microsoft.SystemCenter.Visualization.DataProvider/PerformanceData";

        internal static double? GetSampledValue(this MonitoringPerformanceData self, int forLastMinutes)
		{
				// The last sampled value is preferred. Only when it is null are the samples of the
				// past forLastMinutes minutes read, and the last one returned is used; the result
				// stays null if there are none.
				double? result = self.LastSampledValue;
				if (result == null)
				{
						var sample = self.GetValues(DateTime.UtcNow - TimeSpan.FromMinutes(forLastMinutes), DateTime.UtcNow).LastOrDefault();
						if (null != sample)
								result = sample.SampleValue;
				}
				return result;
		}

		internal static IDataObject ToPerformanceData(this MonitoringPerformanceDataValue performanceDataValue, IDataModel dataModel)
		{
				return DataModelRocks.BuildDataObject(dataModel, PerformanceDataXSD, cctor =>
				{
						cctor.Prop("TimeSampled", performanceDataValue.TimeSampled);
						cctor.Prop("PerformanceValue", performanceDataValue.SampleValue);
				});
		}

		internal static IEnumerable<MonitoringPerformanceDataValue> EnumerateValues(this MonitoringPerformanceData performanceData, TimeSpan offset)
		{
				var now = DateTime.UtcNow;
				// As an iterator, the method takes "now" and opens the reader only on the first
				// MoveNext, not at the call. It disposes the reader when enumeration finishes or
				// the enumerator is disposed.
				using (var reder = performanceData.GetValueReader(now - offset, now))
						while (reder.Read())
								yield return reder.GetMonitoringPerformanceDataValue();
		}
		/// <summary>
		/// Same lazy reading as above, but over an explicit start and end rather than a span back
		/// from the current time.
		/// </summary>
		internal static IEnumerable<MonitoringPerformanceDataValue> EnumerateValues(this MonitoringPerformanceData performanceData, DateTime startRange, DateTime endRange)
		{
				using (var reder = performanceData.GetValueReader(startRange, endRange))
						while (reder.Read())
								yield return reder.GetMonitoringPerformanceDataValue();
		}
}
}
