/*
 * Front end that passes initialize, updateConfig and shutdown through to BaseFE and ignores
 * collector, service, VirtualCenter and syslog events.
 */
using System;
using System.Management;

using ixtaNex;

namespace ixtaNex.FrontEnds
{
    public class SnmpFE : BaseFE
    {
        private const String TID = "SNMP";

        public override void initialize(String appName,
                                        Configuration config,
                                        CapabilityMgmt capabilityList)
        {
            base.initialize(appName, config, capabilityList);
            
        }
       
        public override void updateConfig(Configuration config)
        {
            base.updateConfig(config);
        }

        /// <summary>
        /// Empty overrides without a base call, so events delivered to this front end are dropped
        /// here.
        /// </summary>
        public override void internalEventCollector(CollectorEvent evt, Event.Flavor flavor)
        {

        }

        public override void internalEventService(CollectorEvent evt,
                                                  String serviceId,
                                                  Event.Flavor flavor)
        {
        }

        public override void externalEventVC(VirtualCenterEvent evt)
        {
        }

        public override void eventSysLog(SyslogEvent evt)
        {
        }

        public override void shutdown()
        {
            base.shutdown();
        }
    }

}
