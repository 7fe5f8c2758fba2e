/*
 * Runs as a monitoring data source that combines one performance counter, by sum or average,
 * across every instance whose name begins with a configured prefix, and posts one aggregated value
 * per period. The constructor parses the Configuration XML. Start then builds a PerfMon per
 * matching instance and starts two timers: a 30-second one that feeds each PerfMon a sample, and a
 * Frequency-second one that aggregates and posts. m_pmLocker keeps sampling out of the way while
 * the PerfMon list is rebuilt. m_shutdownLock orders Shutdown against Start and against the
 * posting callback's flag check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml;
using Microsoft.EnterpriseManagement.HealthService;
using Microsoft.EnterpriseManagement.Mom.Modules.DataItems.Performance;
using System.Diagnostics;
using Cyleno.Virt.Extensions.HyperV.Modules.Helpers;

namespace Cyleno.Virt.Extensions.HyperV.Modules
{
    /// <summary>
    /// Agent side data source that produces metric values over specified timespan
    /// </summary>
    [MonitoringModule(ModuleType.DataSource)]
    [ModuleOutput(true)]
    public class PerfAggregator : ModuleBase<MOMPerfDataItem>
    {
        private ModuleHost<MOMPerfDataItem> m_moduleHost;
        /// <summary>
        /// Guards m_shutdown and the creation and disposal of both timers, so Start and Shutdown
        /// cannot interleave.
        /// </summary>
        private object m_shutdownLock;
        /// <summary>
        /// Held while the PerfMon list is rebuilt and while a sampling tick runs; a sampling tick
        /// that cannot take it at once skips that round.
        /// </summary>
        private object m_pmLocker;

        private bool m_shutdown;
        private Timer m_timer;
        private Timer m_perfMonSamplingTimer;
        /// <summary>
        /// One PerfMon per matched instance; producePerfData refills it when it is empty or when a
        /// member has broken.
        /// </summary>
        private List<PerfMon> m_perfMons = new List<PerfMon>();

        private Guid m_ruleId;
        private Guid m_managedEntityGuid;

        private string m_objectName;
        private string m_counterName;
        private string m_instanceName;
        private string m_aggregatedInstanceName;

        /// <summary>
        /// Aggregation period in seconds, which is also the span each PerfMon averages over.
        /// </summary>
        private int m_frequency;
        private AggregationMode m_mode;

        // C'tor
        public PerfAggregator(ModuleHost<MOMPerfDataItem> moduleHost, XmlReader config, byte[] prevState)
            : base(moduleHost)
        {
            if (moduleHost == null)
            {
                throw new ArgumentNullException("moduleHost");
            }

            if (config == null)
            {
                throw new ArgumentNullException("config");
            }

            m_shutdownLock = new object();
            m_pmLocker = new object();
            m_moduleHost = moduleHost;
            m_shutdown = false;

            // Configuration problems surface here, so a bad config fails module creation rather
            // than Start.
            parseConfig(config);
        }

        private void parseConfig(XmlReader config)
        {
            try
            {
                config.MoveToContent();
                // ReadElementString consumes elements strictly in sequence, so the config must
                // list RuleId, ManagedEntityId, ObjectName, CounterName, InstanceName,
                // AggregatedInstanceName, Frequency and Mode in that order; an element out of
                // place raises XmlException.
                config.ReadStartElement("Configuration");

                // Each module must implement a unique rule ID to identify the rule with which the module is associated.
                m_ruleId = new Guid(config.ReadElementString("RuleId"));

                m_managedEntityGuid = new Guid(config.ReadElementString("ManagedEntityId"));
                m_objectName = config.ReadElementString("ObjectName");
                m_counterName = config.ReadElementString("CounterName");
                m_instanceName = config.ReadElementString("InstanceName");
                m_aggregatedInstanceName = config.ReadElementString("AggregatedInstanceName");

                // Sampling frequency
                string strFreq = config.ReadElementString("Frequency");
                // Only XmlException is caught below, so a non-numeric Frequency, or a malformed
                // GUID above, leaves as a FormatException without an event-log entry.
                m_frequency = Int32.Parse(strFreq);

                string strMode = config.ReadElementString("Mode");
                m_mode = checkAndParseMode(strMode);

                config.ReadEndElement();
            }
            catch (XmlException exc)
            {
                try
                {
                    // A failure to write the log entry is ignored, so the ModuleException below is
                    // still raised.
                    EventLog.WriteEntry(Constants.EVENT_SOURCE, exc.Message);
                }
                catch (Exception)
                {
                }

                throw new ModuleException("Error parsing module configuration", exc);
            }
        }

        private AggregationMode checkAndParseMode(string modeStr)
        {
            AggregationMode mode;

            try
            {
                // Case is ignored, so 'sum' and 'SUM' both give Sum; an empty Mode element reads
                // as "" and throws ArgumentException, which is wrapped below.
                mode = (AggregationMode)Enum.Parse(typeof(AggregationMode), modeStr, true) ;
            }
            catch (ArgumentException exc)
            {
                try
                {
                    EventLog.WriteEntry(Constants.EVENT_SOURCE, exc.Message);
                }
                catch (Exception)
                {
                }

                throw new ModuleException("Invalid aggragation mode supplied", exc);
            }

            return mode;
        }

        private List<string> getMatchedInstances()
        {
            // Matching is a case-insensitive prefix test on the converted name plus a colon: if
            // the converted name is 'abc', instances 'ABC:0' and 'abc:x' match, while 'abc' and
            // 'abcd:0' do not.
            string instanceNameSearchPattern = PerfHelper.ConvertAnyNameToValidInstanceName(m_instanceName).ToLower() + ":";
            List<string> instanceNames = new List<string>();

            try
            {
                // Any failure, such as a missing category, is swallowed and yields an empty list,
                // which producePerfData treats as a reason to retry matching on its next tick.
                PerformanceCounterCategory pcc = new PerformanceCounterCategory(m_objectName);
                string[] allInstances = pcc.GetInstanceNames();

                for (int i = 0; i < allInstances.Length; i++)
                {
                    if (allInstances[i].ToLower().StartsWith(instanceNameSearchPattern))
                    {
                        instanceNames.Add(allInstances[i]);
                    }
                }
            }
            catch
            {
            }

            return instanceNames;
        }

        private void producePerfData(object state)
        {
            // Only the flag check is locked; a callback that has already passed it may still
            // finish and post after Shutdown begins.
            lock (m_shutdownLock)
            {
                if (m_shutdown)
                {
                    return;
                }
            }

            try
            {
                // Takes a snapshot, so a rebuild on another thread that replaces or clears the
                // list cannot disturb this loop.
                PerfMon[] singleCopy = m_perfMons.ToArray(); 

                if ((singleCopy != null) && (singleCopy.Length > 0))
                {
                    Double sum = 0;
                    int cnt = 0;
                    bool perfmonsBroken = false;

                    foreach (PerfMon pm in singleCopy)
                    {
                        // Only monitors holding at least one sample count toward the total;
                        // AverageValue is each instance's mean over its retained samples.
                        if (pm.IsReady && !pm.IsBroken)
                        {
                            sum += pm.AverageValue;
                            cnt++;
                        }
                        else
                        {
                            if (pm.IsBroken)
                            {
                                perfmonsBroken = true;
                            }
                        }
                    }

                    // A value is posted only when every monitor contributed. With three instances
                    // where one has no sample yet, nothing is posted and the list is kept; if
                    // instead one is broken, the list is rebuilt from a fresh instance match. For
                    // example, samples averaging 10, 20 and 30 post 20 in Average mode and 60 in
                    // Sum mode.
                    if ((cnt > 0) && (cnt == singleCopy.Length))
                    {
                        Double newValue;

                        switch (m_mode)
                        {
                            case AggregationMode.Average:
                                if (cnt > 0)
                                {
                                    newValue = sum / cnt;
                                }
                                else
                                {
                                    throw new ModuleException("Cannot calculate average value for aggregated metric. Number of ready PerfMon objects is 0.");
                                }

                                break;

                            case AggregationMode.Sum:
                                newValue = sum;
                                break;
                            default:
                                throw new ModuleException("Module encountered internal exception and should be unloaded.",
                                    new InvalidOperationException("Invalid AggregationMode specified."));
                        }

                        // Stamped in UTC and reported under AggregatedInstanceName, not under any
                        // source instance.
                        MOMPerfDataItem item = new MOMPerfDataItem(DateTime.Now.ToUniversalTime(), m_objectName, m_counterName, m_aggregatedInstanceName, false,
                            newValue, m_managedEntityGuid.ToString(), m_ruleId.ToString());

                        m_moduleHost.PostOutputDataItem(item);
                    }
                    else if (perfmonsBroken)
                    {
                        lock (m_pmLocker)
                        {
                            // Rebuilding drops all collected samples, so the new monitors need a
                            // sampling tick before a later period can post.
                            m_perfMons.Clear();
                            foreach (string instName in getMatchedInstances())
                            {
                                // A sample interval of 30000 ms matches the sampling timer; with a
                                // Frequency of 300 seconds each PerfMon keeps 300000 / 30000 = 10
                                // samples, so its average covers roughly the last period.
                                m_perfMons.Add(new PerfMon(m_objectName, m_counterName, instName, 30000, m_frequency));
                            }
                        }
                    }
                }
                else
                {
                    lock (m_pmLocker)
                    {
                        // Reached when no instance has matched yet, for example since Start;
                        // matching is retried on each tick until instances appear.
                        m_perfMons = new List<PerfMon>();
                        foreach (string instName in getMatchedInstances())
                        {
                            m_perfMons.Add(new PerfMon(m_objectName, m_counterName, instName, 30000, m_frequency));
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // Logging failures are swallowed so the timer callback itself never throws.
                try
                {
                    EventLog.WriteEntry(Constants.EVENT_SOURCE, exc.Message);
                }
                catch { }
            }
        }

        private void pingPerfMons(Object o)
        {
            // If a rebuild holds the lock, this tick is skipped instead of waiting.
            if (Monitor.TryEnter(m_pmLocker))
            {
                try
                {
                    PerfMon[] singleCopy = m_perfMons.ToArray();

                    if (singleCopy != null)
                    {
                        for (int i = 0; i < singleCopy.Length; i++)
                        {
                            singleCopy[i].OnSampleInterval();
                        }
                    }
                }
                finally
                {
                    Monitor.Exit(m_pmLocker);
                }
            }
        }

        //
        //  Called immediately after constructor. Note this may run on the same thread as the constructor.
        //
        public override void Start()
        {
            // When this function exits the module is considered fully initialized.

            lock (m_shutdownLock)
            {
                // Shutdown may already have run; in that case no monitors or timers are created.
                if (m_shutdown)
                {
                    return;
                }

                // Instances absent at this point are picked up later, because producePerfData
                // rebuilds the list whenever it is empty.
                foreach (string instName in getMatchedInstances())
                {
                    m_perfMons.Add(new PerfMon(m_objectName, m_counterName, instName, 30000, m_frequency));
                }

                // Kick off a timer to produce perfData every m_frequency seconds, first time after one full period.
                m_timer = new Timer(producePerfData, null, m_frequency * 1000, m_frequency * 1000);

                // The first sample arrives after 30 seconds, so with a Frequency below 30 the
                // first posting tick finds no monitor ready and posts nothing.
                m_perfMonSamplingTimer = new Timer(pingPerfMons, null, 30000, 30000);
            }
        }

        //
        //  Signals the module that it is time to shutdown.
        //
        //  We need to be prompt here, so we just set a bool and dispose the timers; a timer
        //  notification for creating a new Perfmon data item that is already running checks this
        //  bool and immediately returns without a failure if it was signaled to shutdown.
        //
        public override void Shutdown()
        {
            // Signal that we are shutting down and no longer need to run.
            lock (m_shutdownLock)
            {
                // Sets the flag and disposes both timers, so no further callbacks are scheduled.
                m_shutdown = true;

                // Still null when Shutdown runs before Start, or after Start returned early.
                if (m_timer != null)
                {
                    m_timer.Dispose();
                }

                if (m_perfMonSamplingTimer != null)
                {
                    m_perfMonSamplingTimer.Dispose();
                }
            }
        }
    }
}
