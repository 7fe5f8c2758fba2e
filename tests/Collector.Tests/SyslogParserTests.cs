using System;
using ixtaNex;
using ixtaNex.Syslog;
using Xunit;

namespace Collector.Tests
{
    public class SyslogParserTests
    {
        [Fact]
        public void HeaderWithASingleDigitDayKeepsItsTimeAndHost()
        {
            SyslogEvent evt = Parser.parsePacket("<13>Jan  5 08:03:09 esx01 vmkernel Lost access to volume vmfs01", "127.0.0.1", 514);

            // Two spaces pad a single-digit day. The header has no year, so the year is taken from
            // the parsed result.
            Assert.Equal(new DateTime(evt.time.Year, 1, 5, 8, 3, 9), evt.time);
            Assert.Equal("esx01", evt.hostname);
            Assert.Equal("Lost access to volume vmfs01", evt.message);
        }
    }
}
