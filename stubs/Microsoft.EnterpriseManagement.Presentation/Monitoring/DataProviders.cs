// Stand-in for the monitoring dashboards' data-provider helpers: the retrying execution strategy
// of data commands, value definitions (which property of an object goes to which output property)
// and points of time intervals.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Xml.XPath;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Presentation.DataAccess;

namespace Microsoft.EnterpriseManagement.Monitoring.DataProviders
{
    /// <summary>
    /// Runs a command; while the management server is not reachable it tries again, up to the
    /// given number of tries, waiting the given milliseconds between them.
    /// </summary>
    public class RetryCommandExecutionStrategy
    {
        readonly int _tries;
        readonly int _delayMilliseconds;

        public RetryCommandExecutionStrategy(int tries, int delayMilliseconds)
        {
            _tries = tries;
            _delayMilliseconds = delayMilliseconds;
        }

        public object Execute(Func<object> command)
        {
            for (int i = 1; ; i++)
            {
                try
                {
                    return command();
                }
                catch (ServiceNotRunningException)
                {
                    if (i >= _tries)
                        throw;
                }
                Thread.Sleep(_delayMilliseconds);
            }
        }
    }

    /// <summary>A data object's property (PropertyName) and the name it takes in an output object (OutputPropertyName).</summary>
    public class ValueDefinition
    {
        public string PropertyName { get; set; }
        public string OutputPropertyName { get; set; }

        /// <summary>
        /// Reads value definition objects. Without outputNameRequired an item with no output name
        /// keeps the property's name; without throwOnInvalid an item that misses a name is left out.
        /// </summary>
        public static List<ValueDefinition> ConvertIEnumerableIDataObjectToValueDefinitionList(IEnumerable<IDataObject> items, bool outputNameRequired, bool throwOnInvalid)
        {
            var result = new List<ValueDefinition>();
            foreach (var item in items)
            {
                var definition = new ValueDefinition { PropertyName = item["PropertyName"] as string, OutputPropertyName = item["OutputPropertyName"] as string };
                if (string.IsNullOrEmpty(definition.OutputPropertyName) && !outputNameRequired)
                    definition.OutputPropertyName = definition.PropertyName;
                if (string.IsNullOrEmpty(definition.PropertyName) || string.IsNullOrEmpty(definition.OutputPropertyName))
                {
                    if (throwOnInvalid)
                        throw new ArgumentException("A value definition misses a property name.");
                    continue;
                }
                result.Add(definition);
            }
            return result;
        }
    }

    /// <summary>
    /// A point of a time interval: &lt;Base&gt;Now, Today or a date and time&lt;/Base&gt; and
    /// &lt;Offset Type="Second|Minute|Hour|Day|Week|Month|Year"&gt;number&lt;/Offset&gt; (plural too)
    /// (optional) added to it.
    /// </summary>
    public class ParameterTimeIntervalPoint
    {
        readonly string _base;
        readonly string _offsetType;
        readonly double _offset;

        public ParameterTimeIntervalPoint(IFormatProvider formatProvider, XPathNavigator point)
        {
            if (point == null)
                throw new ArgumentNullException("point");
            var baseNode = point.SelectSingleNode("Base");
            _base = baseNode == null ? "Now" : baseNode.Value.Trim();
            var offset = point.SelectSingleNode("Offset");
            if (offset != null)
            {
                _offsetType = offset.GetAttribute("Type", "");
                _offset = double.Parse(offset.Value, NumberStyles.Float, formatProvider);
            }
            FormatProvider = formatProvider;
        }

        IFormatProvider FormatProvider { get; set; }

        /// <summary>The point's time, with Now and Today taken from now.</summary>
        public DateTime GetValue(DateTime now)
        {
            DateTime value;
            if (string.Equals(_base, "Now", StringComparison.OrdinalIgnoreCase))
                value = now;
            else if (string.Equals(_base, "Today", StringComparison.OrdinalIgnoreCase))
                value = now.Date;
            else
                value = DateTime.Parse(_base, FormatProvider, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal).ToLocalTime();
            switch ((_offsetType ?? "").ToLowerInvariant().TrimEnd('s'))
            {
                case "": return value;
                case "second": return value.AddSeconds(_offset);
                case "minute": return value.AddMinutes(_offset);
                case "hour": return value.AddHours(_offset);
                case "day": return value.AddDays(_offset);
                case "week": return value.AddDays(7 * _offset);
                case "month": return value.AddMonths((int)_offset);
                case "year": return value.AddYears((int)_offset);
                default: throw new FormatException("Unknown offset type " + _offsetType + ".");
            }
        }
    }
}
