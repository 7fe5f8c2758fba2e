/*
 * Runs the Hyper-V extension's modules inside a MonitoringHost and checks their output. PerfMonDS
 * is started, two of its perf items are collected, and the host is shut down to obtain the saved
 * state, which a second host receives so the resumed values can be checked against it.
 * PerfAggregator must fail construction when given an unknown mode. An AverageDataItem is written
 * to XML and read back.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using Cyleno.Virt.Extensions.HyperV.Modules;
using Cyleno.Virt.Extensions.HyperV.Modules.DataItems;
using Microsoft.EnterpriseManagement.HealthService;
using Microsoft.EnterpriseManagement.Mom.Modules.DataItems.Performance;
using Xunit;

namespace Modules.Tests
{
    /// <summary>016's data sources on the example agent host, and its data items' XML.</summary>
    public class HyperVModulesTests
    {
        static string Config(string extra)
        {
            // Each call gets fresh rule and managed entity GUIDs. The extra text goes inside
            // Configuration, after the counter settings, so each test can add its own
            // module-specific elements.
            return "<Configuration><RuleId>" + Guid.NewGuid() + "</RuleId><ManagedEntityId>" + Guid.NewGuid()
                + "</ManagedEntityId><ObjectName>Processor</ObjectName><CounterName>% Processor Time</CounterName><InstanceName>_Total</InstanceName>"
                + extra + "</Configuration>";
        }

        [Fact]
        public void PerfMonDSPostsValuesGoingUpByOneAndResumesFromItsSavedState()
        {
            var host = new MonitoringHost<MOMPerfDataItem>(typeof(PerfMonDS), Config("<Frequency>1</Frequency>"), null);
            host.Start();
            var items = host.WaitForDataItems(2, TimeSpan.FromSeconds(10));
            var state = host.Shutdown();
            Assert.Equal(new[] { 1.0, 2.0 }, items.Take(2).Select(i => i.Value));
            Assert.Equal("_Total", items[0].InstanceName);

            var resumed = new MonitoringHost<MOMPerfDataItem>(typeof(PerfMonDS), Config("<Frequency>1</Frequency>"), state);
            resumed.Start();
            var first = resumed.WaitForDataItems(1, TimeSpan.FromSeconds(10)).First();
            resumed.Shutdown();
            // The resumed module's first value is expected to equal the Int32 in the saved state's
            // first four bytes plus 2.
            Assert.Equal(BitConverter.ToInt32(state, 0) + 2, first.Value);
        }

        [Fact]
        public void PerfAggregatorRefusesAnUnknownAggregationMode()
        {
            var error = Assert.Throws<ModuleException>(() => new MonitoringHost<MOMPerfDataItem>(typeof(PerfAggregator),
                Config("<AggregatedInstanceName>all</AggregatedInstanceName><Frequency>60</Frequency><Mode>Median</Mode>"), null));
            // The module's ArgumentException arrives wrapped as the ModuleException's inner
            // exception.
            Assert.IsType<ArgumentException>(error.InnerException);
        }

        [Fact]
        public void DataItemReadsBackWhatGenerateItemXmlWroteAndRefusesAMisnamedElement()
        {
            var xml = new AverageDataItem(12.345, 7.5, 3).GetItemXml();
            var read = new AverageDataItem(XmlReader.Create(new StringReader(xml)));
            // 12.345 comes back as 12.35, so the average is rounded to two places on the way
            // through the XML, while the sample value and count survive unchanged.
            Assert.Equal(new[] { 12.35, 7.5, 3 }, new[] { read.AvgValue, read.SampleValue, read.NumSamples });

            // Renaming the SampleValue element alone is enough to make the reading constructor
            // throw MalformedDataItemException.
            Assert.Throws<MalformedDataItemException>(() => new AverageDataItem(XmlReader.Create(new StringReader(xml.Replace("SampleValue", "Sample")))));
        }
    }
}
