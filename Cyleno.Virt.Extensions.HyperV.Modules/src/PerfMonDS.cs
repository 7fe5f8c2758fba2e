/*
 * Acts as a monitoring data source that posts a counting value rising by one on every timer tick,
 * reported as performance data under the configured object, counter and instance names. The count
 * survives module restarts: the constructor reads it back from the saved state bytes, and Shutdown
 * writes the current count through the module host. Start begins ticking at once and then repeats
 * every Frequency seconds. The shutdown flag, guarded by m_shutdownLock, makes any tick that
 * starts after Shutdown return without posting.
 */
using System;
using System.Text;
using System.Threading;
using System.Xml;
using Microsoft.EnterpriseManagement.HealthService;
using Microsoft.EnterpriseManagement.Mom.Modules.DataItems.Performance;
using System.Diagnostics;

namespace Cyleno.Virt.Extensions.HyperV.Modules
{
    /// <summary>
    /// Agent side data source that produces counting perfmon data
    /// </summary>
    [MonitoringModule(ModuleType.DataSource)]
    [ModuleOutput(true)]
    public class PerfMonDS : ModuleBase<MOMPerfDataItem>
    {
        private byte[] m_prevState;
        private ModuleHost<MOMPerfDataItem> m_moduleHost;
        private object m_shutdownLock;
        private bool m_shutdown;
        private int m_prevValue;
        private int m_newValue;
        private Timer m_timer;

        private Guid m_ruleId;
        private Guid m_managedEntityGuid;

        private string m_objectName;
        private string m_counterName;
        private string m_instanceName;

        private int m_frequency;

        // C'tor
        public PerfMonDS(ModuleHost<MOMPerfDataItem> moduleHost, XmlReader config, byte[] prevState)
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

            m_prevState = prevState;

            if (m_prevState != null)
            {
                // The first four bytes hold the count as BitConverter wrote it in Shutdown; fewer
                // than four bytes make BitConverter throw, and construction fails. A saved 7 gives
                // m_newValue 8, and the first tick then posts 9.
                m_prevValue = BitConverter.ToInt32(m_prevState, 0);
                m_newValue = m_prevValue + 1;
            }
            else
            {
                // With no saved state, the first tick posts 1.
                m_prevValue = -1;
                m_newValue = 0;
            }


            // initialize local values
            m_shutdownLock = new object();
            m_moduleHost = moduleHost;
            m_prevState = prevState;
            m_shutdown = false;

            
            // Read and Validate config fields.
            try
            {
                // Elements must appear in exactly this order: RuleId, ManagedEntityId, ObjectName,
                // CounterName, InstanceName, Frequency.
                config.MoveToContent();
                config.ReadStartElement("Configuration");

                m_ruleId = new Guid(config.ReadElementString("RuleId"));
                m_managedEntityGuid = new Guid(config.ReadElementString("ManagedEntityId"));
                m_objectName = config.ReadElementString("ObjectName");
                m_counterName = config.ReadElementString("CounterName");
                m_instanceName = config.ReadElementString("InstanceName");
                string strFreq = config.ReadElementString("Frequency");
                // Frequency is in seconds; a non-numeric value throws FormatException, which the
                // XmlException handler below does not catch.
                m_frequency = Int32.Parse(strFreq);
                config.ReadEndElement();
            }
            catch (XmlException exc)
            {
                try
                {
                    // Writes under the literal source CylenoPerfDS rather than
                    // Constants.EVENT_SOURCE; a logging failure is ignored so the ModuleException
                    // still follows.
                    EventLog.WriteEntry("CylenoPerfDS", exc.Message);
                }
                catch(Exception)
                {}

                throw new ModuleException("Error parsing module configuration", exc);
            }
        }

        // Called immediately after constructor. Note this run on the same thread as the constructor.
        public override void Start()
        {
            // When this function exits the module is considered fully initialized.

            lock (m_shutdownLock)
            {
                // If Shutdown already ran, no timer is started.
                if (m_shutdown)
                {
                    return;
                }

                // Kick off a timer to produce perfData. Don't wait an hour for the first data set of data.
                TimerCallback callback = new TimerCallback(ProducePerfData);
                // A due time of 0 runs the first tick immediately on a thread-pool thread; later
                // ticks follow every Frequency seconds.
                m_timer = new Timer(callback, null, 0, m_frequency * 1000);
            }
        }

        // Shutdown
        public override void Shutdown()
        {
            // Signal that we are shutting down and no longer need to run.
            lock (m_shutdownLock)
            {
            m_shutdown = true;

                // Store our current position into the module host. 
                byte[] buffer = BitConverter.GetBytes(m_newValue);
                // Saved after the flag is set, so ticks that start afterwards return without
                // posting and the next module instance resumes from this count.
                m_moduleHost.SaveState(buffer);
            }
        }

        public void ProducePerfData(object state)
        {
            lock (m_shutdownLock)
            {
                if (m_shutdown)
                {
                    return;
                }
            }

            try
            {
                // Incremented before building the item, so the posted value is the new count.
                m_newValue++;

                MOMPerfDataItem item = new MOMPerfDataItem(DateTime.Now.ToUniversalTime(), m_objectName, m_counterName, m_instanceName, false,
                    m_newValue, m_managedEntityGuid.ToString(), m_ruleId.ToString());

                m_moduleHost.PostOutputDataItem(item);
            }
            catch (Exception exc)
            {
                try
                {
                    // A logging failure is swallowed so the timer callback does not throw.
                    EventLog.WriteEntry("CylenoPerfDS", exc.Message);
                }
                catch (Exception)
                { }
            }
        }
    }
}
