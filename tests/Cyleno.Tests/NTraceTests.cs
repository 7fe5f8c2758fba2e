/*
 * Exercises NTrace's static logging: setup into a fresh folder, a threshold given by name,
 * messages of several severities, flush and close. It also checks the rolling of a log that is
 * already too large.
 */
using System;
using System.IO;
using System.Threading;
using Cyleno.EMS.Common.Logging;
using Xunit;

namespace Cyleno.Tests
{
    // NTrace is process-wide state: its tests stay in this one class so they run one after another.
    public class NTraceTests
    {
        /// <summary>
        /// Each call gives a new empty folder under the temp path, so a run never finds log files
        /// left by another.
        /// </summary>
        private static string NewDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "ntrace-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void WritesAtThresholdAndRollsFullLog()
        {
            // Enabling before setup has no listener to enable.
            Assert.Throws<InvalidOperationException>(() => NTrace.EnableLogging(Severity.Info));

            var dir = NewDir();
            var log = Path.Combine(dir, "app.log");
            // A log of 20,000,000 characters already in place makes NTrace roll it to app.001 and
            // start a fresh app.log, as the asserts below check.
            File.WriteAllText(log, new string('x', 20000000));

            NTrace.SetupTrace("tests", dir, "app.log");
            NTrace.EnableLogging("Info");
            try
            {
                NTrace.Info("mod", "hello {0}", 1);
                NTrace.Debug("mod", "hidden");
                NTrace.Error("mod", "broken");
                for (int i = 0; i < 20; i++)
                    NTrace.Warn("mod", "fill");
                NTrace.Flush();
            }
            finally
            {
                NTrace.close();
            }

            var rolled = Path.Combine(dir, "app.001");
            Assert.True(File.Exists(rolled));
            // The two files are read together, so the asserts hold whichever side of the roll a
            // message landed on.
            var text = File.ReadAllText(log) + File.ReadAllText(rolled);
            Assert.Contains("Log file rolled, previous log: ", text);
            Assert.Contains("mod   hello 1", text);
            Assert.Contains("*++mod   broken", text);
            Assert.DoesNotContain("hidden", text);
            Assert.Contains("Shutting down", File.ReadAllText(log));
        }
    }
}
