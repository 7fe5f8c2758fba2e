/*
 * Base front end: it keeps the application name, a data directory, the configuration and the
 * capability list, and offers virtual hooks for performance intervals, sensors, topology,
 * collector and service events, virtual-center events, syslog and shutdown. Every hook here only
 * writes a level-4 trace line, and performanceInterval and publishSensors skip even that when
 * stats is null. The two-argument event overloads are not virtual; they pass Event.Flavor.normal
 * to the virtual three-argument forms, so a subclass overriding those forms receives both kinds of
 * call. initialize must run before getAppName, getDataDir or the capability list return anything
 * but null.
 */
using System;
using ixtaNex.Listeners;

namespace ixtaNex.FrontEnds
{
    [Serializable()]
    public class BaseFE
    {
        private const string TID = "BASFE";

        public string _appName;
        /// <summary>
        /// Filled from the branding working directory in initialize, not derived from appName or
        /// config.
        /// </summary>
        public string _dataDir;

        //Reference to the configuration object.
        public Configuration _config;

        public CapabilityMgmt _capabilityList;
        /// <summary>
        /// Static, so one counter is shared by all instances and subclasses; nothing in this file
        /// reads or changes it.
        /// </summary>
        public static int incrementIndex = 0;

        //
        // initialize
        //
        public virtual void initialize(string appName, Configuration config, CapabilityMgmt capabilityList)
        {
            NTrace.post(4, TID, "initialize: " + appName);

            _appName = appName;
            _dataDir = Branding.getInstance().getWorkingDirectory();
            _config = config;
            _capabilityList = capabilityList;
        }

        //
        // update configuration
        //
        public virtual void updateConfig(Configuration config)
        {
            // Replaces only the reference; the base keeps no other state derived from the
            // configuration.
            _config = config;
        }

        //
        // set capability
        //
        public virtual void SetCapabilityList(CapabilityMgmt capabilityList)
        {
            _capabilityList = capabilityList;
        }

        //
        // performance interval
        //
        public virtual void performanceInterval(VMwareStatsCollection stats)
        {
            if (stats == null) return;
            NTrace.post(4, TID, "performanceInterval: " + stats.sample.ToString());
        }

        //
        // publish sensors
        //
        public virtual void publishSensors(VMwareStatsCollection stats)
        {
            if (stats == null) return;
            NTrace.post(4, TID, "publishSensors: " + stats.sample.ToString());
        }

        //
        // publish Topology
        //
        public virtual void publishTopology(Topology newTopo, Topology oldTopo, Topology.Timeline timeline)
        {
            NTrace.post(4, TID, "topology: " + timeline.ToString());
        }

        //
        // end performance interval
        //
        public virtual void endPerformanceInterval()
        {
            NTrace.post(4, TID, "endPerformanceInterval");
        }

        //
        // internal events from the collector
        //
        public void internalEventCollector(CollectorEvent evt)
        {
            internalEventCollector(evt, Event.Flavor.normal);
        }

        public void internalEventService(CollectorEvent evt, string serviceId)
        {
            internalEventService(evt, serviceId, Event.Flavor.normal);
        }

        public virtual void internalEventCollector(CollectorEvent evt, Event.Flavor flavor)
        {
            NTrace.post(4, TID, "internalEventCollector: " + evt.ToString());
        }

        //
        // internal events from the services
        //
        public virtual void internalEventService(CollectorEvent evt, string serviceId, Event.Flavor flavor)
        {
            NTrace.post(4, TID, "internalEventService[" + serviceId + "]: " + evt.ToString());
        }

        /// <summary>
        /// Builds key="value" with no escaping: quotedPair("host", "a b") returns host="a b", and a
        /// quote inside value is copied unchanged.
        /// </summary>
        public static string quotedPair(string key, string value)
        {
            return key + "=\"" + value + "\"";
        }

        //
        // Event from the VC.
        //
        public virtual void externalEventVC(VirtualCenterEvent evt)
        {
            NTrace.post(4, TID, "externalEventVC: " + evt.ToString());
        }

        //
        // syslog from the UDP collector
        //
        public virtual void eventSysLog(SyslogEvent evt)
        {
            NTrace.post(4, TID, "eventSysLog: " + "from=" + evt.senderIP + ", message=" + evt.message);
        }

        //
        // shutdown
        //
        public virtual void shutdown()
        {
            NTrace.post(4, TID, "shutdown");
        }
        //
        // getAppName
        //
        public virtual string getAppName()
        {
            return _appName;
        }
        //
        // getDataDir
        //
        public virtual string getDataDir()
        {
            return _dataDir;
        }
    }
}
