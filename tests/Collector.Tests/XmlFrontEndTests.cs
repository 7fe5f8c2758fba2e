/*
 * Drives the XML export front end with a syslog event or performance samples, then loads what it
 * writes under the Log folder. The tests check that awkward text reads back unchanged and that a
 * weekly rollup closes at the week boundary. Each test starts a new front end whose working
 * directory is the test folder, with earlier files for its unit removed.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using ixtaNex;
using ixtaNex.FrontEnds;
using ixtaNex.Syslog;
using Xunit;

namespace Collector.Tests
{
    public class XmlFrontEndTests
    {
        /// <summary>
        /// Sets the working directory before initialize and clears earlier files for the unit. The
        /// front end is initialised with XML export on and the licence from
        /// CollectorServiceTests.Licensed.
        /// </summary>
        static XMLFE Start(string unit)
        {
            Branding.getInstance().setWorkingDirectory(StandIn.Dir);
            Directory.CreateDirectory(Path.Combine(StandIn.Dir, "Log"));
            // Leftover files from earlier runs are deleted so that the Single lookups in the tests
            // see only this run's output.
            foreach (string old in Directory.GetFiles(Path.Combine(StandIn.Dir, "Log"), unit + ".*.xml"))
                File.Delete(old);
            Configuration config = new Configuration();
            config.XmlExport = true;
            XMLFE xml = new XMLFE();
            xml.initialize("LandaRia", config, CollectorServiceTests.Licensed());
            return xml;
        }

        [Fact]
        public void SyslogMessageHoldingACdataEndIsWrittenAsReadableXml()
        {
            XMLFE xml = Start("Interval");
            // The message contains "]]>", the sequence that ends an XML CDATA section, so writing
            // it unchanged inside one would either break loading or cut the text short.
            string raw = "<14>Oct 11 22:14:15 esx01 hostd check a[b[0]]>0 failed";
            xml.eventSysLog(Parser.parsePacket(raw, "127.0.0.1", 514));
            xml.endPerformanceInterval();

            XmlDocument doc = new XmlDocument();
            // Single fails if the run wrote no matching file or more than one for the unit.
            doc.Load(Directory.GetFiles(Path.Combine(StandIn.Dir, "Log"), "Interval.*.xml").Single());
            Assert.Contains(raw, doc.SelectNodes("//event[@type='eventSysLog']/param").Cast<XmlNode>().Select(p => p.InnerText.Trim()));
        }

        [Fact]
        public void FieldValueWithQuotesReadsBackAsWritten()
        {
            XMLFE xml = Start("Interval");
            VMwareStatsCollection stats = new VMwareStatsCollection();
            stats.sample = DateTime.Now;
            // The name holds an apostrophe and double quotes, and both must be escaped inside an
            // XML attribute for the file to load and return the exact text.
            stats.hostStats["esx01.lab.local"] = new VMwareHostStats { hostName = "Bob's \"lab\" host", cpuUsageMhz = 1000 };
            xml.performanceInterval(stats);
            xml.endPerformanceInterval();

            XmlDocument doc = new XmlDocument();
            doc.Load(Directory.GetFiles(Path.Combine(StandIn.Dir, "Log"), "Interval.*.xml").Single());
            Assert.Equal("Bob's \"lab\" host", doc.SelectSingleNode("//field[@name='hostName']/@value").Value);
        }

        [Fact]
        public void WeeklyRollupClosesOnSunday()
        {
            XMLFE xml = Start("Weekly");
            // 2026-01-02 is a Friday; each interval is on the next day and hour. The Tuesday one
            // closes Monday's hour, which closes Sunday, the first day of the next week.
            DateTime friday = new DateTime(2026, 1, 2, 10, 0, 0);
            foreach (var (days, mhz) in new[] { (0, 1000L), (1, 2000L), (2, 3000L), (3, 4000L), (4, 5000L) })
            {
                VMwareStatsCollection stats = new VMwareStatsCollection();
                stats.sample = friday.AddDays(days).AddHours(days);
                stats.hostStats["esx01.lab.local"] = new VMwareHostStats { hostName = "esx01.lab.local", cpuUsageMhz = mhz };
                xml.performanceInterval(stats);
                xml.endPerformanceInterval();
            }

            string text = File.ReadAllText(Directory.GetFiles(Path.Combine(StandIn.Dir, "Log"), "Weekly.*.xml").Single());
            // 1500 is the mean of the 1000 and 2000 samples, the only two before Sunday. The " +"
            // absorbs the spaces that pad the quoted field name, as MetricClass.ToString writes
            // it.
            Assert.Matches("<field name='cpuUsageMhz' +value='1500' />", text);
        }
    }
}
