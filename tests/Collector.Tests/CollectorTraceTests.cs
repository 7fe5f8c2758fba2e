/*
 * Checks that NTrace writes error lines, posted lines and tombstone lines to a log file in a new
 * temporary directory, in the exact formats the assertions spell out.
 */
using System;
using System.IO;
using Cyleno.EMS.Common.Logging;
using Xunit;

namespace Collector.Tests
{
    public class CollectorTraceTests
    {
        private sealed class Target
        {
            public override string ToString()
            {
                // This text appears in square brackets in the error line.
                return "Target: hostname='vc1'";
            }
        }

        [Fact]
        public void ErrorAndTombstoneLinesReachTheLog()
        {
            // A Guid in the name keeps each run's log apart from any other.
            string dir = Path.Combine(Path.GetTempPath(), "ntrace-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);

            NTrace.setupTrace("LandaRia", dir);
            try
            {
                NTrace.error("VP032", "VPERF", new Target(), "Retrieve failed, "
                    + NTrace.getMessage(new Exception("outer", new TimeoutException("inner"))));
                NTrace.error("CS100", "CMDSR", "Receive failed");
                NTrace.post(NTrace.Level.High, "SYSLG", "debug line");
                NTrace.tombstone("Starting collector", "second line");
                // Flushing before close makes sure the buffered lines are in the file before it is
                // read.
                NTrace.Flush();
            }
            finally
            {
                NTrace.close();
            }

            // The log file takes its name from the first argument to setupTrace.
            string text = File.ReadAllText(Path.Combine(dir, "LandaRia.log"));
            Assert.Contains("*++VPERF VP032 [Target: hostname='vc1'] Retrieve failed, outer -> inner", text);
            Assert.Contains("*++CMDSR CS100 Receive failed", text);
            Assert.Contains("SYSLG debug line", text);
            Assert.Contains("TOMB  Starting collector", text);
            // Each tombstone argument is written as a line of its own.
            Assert.Contains("TOMB  second line", text);
        }
    }
}
