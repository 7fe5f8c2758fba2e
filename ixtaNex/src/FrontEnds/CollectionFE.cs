/*
 * Fans every front-end call out to an ordered list of member BaseFE objects. Configuration,
 * capability, interval, topology and settings calls run on the caller's thread, member by member,
 * each inside its own try so a failing member is logged and the rest still run; the metrics calls
 * are dropped entirely without the PublishMetrics capability. Collector, service, virtual-center
 * and syslog events are instead put on a 1000-entry CircularQueue and handed to the members by one
 * writer thread, started on demand by checkEventWriter. isStopping, set by shutdown, cuts every
 * delivery loop short and ends the writer. Members added after initialize never receive
 * initialize.
 */
using System;
using System.Collections;
using System.Threading;
using ixtaNex.Listeners;

namespace ixtaNex.FrontEnds
{
    public class CollectionFE : BaseFE
    {
        private const string TID = "CFE";

        // a member list
        private ArrayList members = new ArrayList();
        /// <summary>
        /// Read from the registry in initialize; until then it is false, so every event method
        /// returns at once and no writer thread starts.
        /// </summary>
        private bool _enableEvents;

        // Event writer support: makes everyone asynchronous.
        CircularQueue _eventQueue = new CircularQueue("EventQueue", 1000);
        /// <summary>
        /// Null while no writer runs; eventWriter sets it back to null when it exits, so a later
        /// checkEventWriter can start a new thread.
        /// </summary>
        private Thread _eventWriter;
        /// <summary>
        /// Never reset to false here, so after shutdown the instance delivers nothing more and any
        /// writer started later leaves its loop at once.
        /// </summary>
        public bool isStopping = false;
        //
        // add a front end to be managed
        //
        public void add(BaseFE fe)
        {
            // Delivery follows insertion order; there is no duplicate check, so a front end added
            // twice receives every call twice.
            members.Add(fe);
        }

        //
        // initialize
        //
        public override void initialize(string appName, Configuration config, CapabilityMgmt capabilityList)
        {
            // initialize the local instance
            base.initialize(appName, config, capabilityList);

            // Check whether event are disabled.
            RegistryAccess ra = RegistryAccess.getInstance();
            // A missing value defaults to true, so events stay enabled unless the registry turns
            // them off.
            _enableEvents = ra.getBoolean("Collector/GlobalSettings", "EnableEvents", true);

            if (!_enableEvents)
            {
                NTrace.post(0, TID, "-- All Event Processing has been disabled --");
            }

            // Runs before the members are initialized, so an event queued from here on can reach a
            // member whose initialize has not yet run.
            checkEventWriter();

            // initialize the members
            for (int i = 0; (!isStopping && i < members.Count); ++i)
            {
                // The type name is used only for the trace line below.
                string feName = members[i].GetType().Name.ToString();
                NTrace.post(3, TID, "Initializing front end: " + feName);
                ((BaseFE)members[i]).initialize(appName, config, capabilityList);
            }
        }

        //
        // update configuration
        //
        public override void updateConfig(Configuration config)
        {
            // update the local instance
            base.updateConfig(config);

            // initialize the members
            for (int i = 0; i < members.Count; ++i)
            {
                ((BaseFE)members[i]).updateConfig(config);
            }
        }

        //
        // set capability
        //
        public override void SetCapabilityList(CapabilityMgmt capabilityList)
        {
            // update the local instance
            base.SetCapabilityList(capabilityList);

            // initialize the members
            for (int i = 0; i < members.Count; ++i)
            {
                ((BaseFE)members[i]).SetCapabilityList(capabilityList);
            }
        }

        //
        // performance interval
        //
        public override void performanceInterval(VMwareStatsCollection stats)
        {

            // Dereferences _capabilityList directly, so initialize or SetCapabilityList must have
            // supplied one before the first interval.
            if (!_capabilityList.isSet(Capabilities.PublishMetrics))
            {
                // Without the capability the interval is skipped for every member;
                // endPerformanceInterval and publishTopology have no such check and still reach
                // the members.
                NTrace.post(3, TID, "No capability to publish metrics.");
                return;
            }

            // isStopping is read before each member, so a shutdown during the loop skips the
            // members not yet called; a member's call already running is not interrupted.
            for (int i = 0; (!isStopping && i < members.Count); ++i)
            {
                try
                {
                    ((BaseFE)members[i]).performanceInterval(stats);
                }
                catch (Exception e)
                {
                    // Catching per member keeps one failing front end from stopping delivery to
                    // those after it; message and stack trace go to the error log under CF010.
                    NTrace.error("CF010", TID, "FrontEnd failure: " + e.Message + ", " + e.StackTrace);
                }
            }
        }

        //
        // publish sensors
        //
        public override void publishSensors(VMwareStatsCollection stats)
        {
            if (!_capabilityList.isSet(Capabilities.PublishMetrics))
            {
                NTrace.post(3, TID, "No capability to publish metrics.");
                return;
            }

            for (int i = 0; (!isStopping && i < members.Count); ++i)
            {
                try
                {
                    ((BaseFE)members[i]).publishSensors(stats);
                }
                catch (Exception e)
                {
                    NTrace.error("CF010", TID, "FrontEnd failure: " + e.Message + ", " + e.StackTrace);
                }
            }
        }

        //
        // publish Topology
        //
        public override void publishTopology(Topology newTopo, Topology oldTopo, Topology.Timeline timeline)
        {
            for (int i = 0; (!isStopping && i < members.Count); ++i)
            {
                try
                {
                    ((BaseFE)members[i]).publishTopology(newTopo, oldTopo, timeline);
                }
                catch (Exception e)
                {
                    NTrace.error("CF015", TID, "FrontEnd failure: " + e.Message + ", " + e.StackTrace);
                }
            }
        }


        //
        // end performance interval
        //
        public override void endPerformanceInterval()
        {
            for (int i = 0; (!isStopping && i < members.Count); ++i)
            {
                try
                {
                    ((BaseFE)members[i]).endPerformanceInterval();
                }
                catch (Exception e)
                {
                    NTrace.error("CF020", TID, "FrontEnd failure: " + e.Message + ", " + e.StackTrace);
                }
            }
        }

        //
        // begin interval
        //
        public void beginInterval()
        {
            for (int i = 0; (!isStopping && i < members.Count); ++i)
            {
                try
                {
                    // Only members that also implement IntervalListener take part; the others are
                    // skipped without a trace.
                    if (members[i] is IntervalListener)
                    {
                        ((IntervalListener)members[i]).beginInterval();
                    }
                }
                catch (Exception e)
                {
                    // CF020 is shared by endPerformanceInterval, beginInterval, endInterval and
                    // settingsChange, so the code alone does not tell which call failed.
                    NTrace.error("CF020", TID, "FrontEnd failure: " + e.Message + ", " + e.StackTrace);
                }
            }
        }


        //
        // end interval
        //
        public void endInterval()
        {
            for (int i = 0; (!isStopping && i < members.Count); ++i)
            {
                try
                {
                    if (members[i] is IntervalListener)
                    {
                        ((IntervalListener)members[i]).endInterval();
                    }
                }
                catch (Exception e)
                {
                    NTrace.error("CF020", TID, "FrontEnd failure: " + e.Message + ", " + e.StackTrace);
                }
            }
        }

        //
        // RELOAD 
        //
        public void settingsChange()
        {
            for (int i = 0; (!isStopping && i < members.Count); ++i)
            {
                try
                {
                    // Members that don't implement SettingsListener get no call.
                    if (members[i] is SettingsListener)
                    {
                        ((SettingsListener)members[i]).onSettingsChange();
                    }
                }
                catch (Exception e)
                {
                    NTrace.error("CF020", TID, "FrontEnd failure: " + e.Message + ", " + e.StackTrace);
                }
            }
        }


        //
        // internal events from the collector
        //
        public override void internalEventCollector(CollectorEvent evt, Event.Flavor flavor)
        {
            if (!_enableEvents)
            {
                return;
            }
            // A null capability list counts as permitted here; only a non-null list lacking
            // PublishColEvents drops the event.
            if (_capabilityList != null)
            {
                if (!_capabilityList.isSet(Capabilities.PublishColEvents))
                {
                    return;
                }
            }

            checkEventWriter();

            // Counts events accepted onto the queue, not events delivered; virtual-center and
            // syslog events are not counted.
            Tally.addToCounter("Collector Events", 1);

            // The queue item is a four-slot ArrayList: handler name, event, service id (empty for
            // collector events) and flavor; eventWriter unpacks it by position, so the slot order
            // must match there and in internalEventService.
            ArrayList a = new ArrayList();
            a.Add("internalEventCollector");
            a.Add(evt);
            a.Add("");
            a.Add(flavor);

            _eventQueue.enQueue(a);
        }

        //
        // internal events from the services
        //
        public override void internalEventService(CollectorEvent evt, string serviceId, Event.Flavor flavor)
        {
            // Requires a non-null capability list whenever events are enabled, since isSet is
            // called without a null check.
            if (!_enableEvents || !_capabilityList.isSet(Capabilities.PublishColEvents))
            {
                return;
            }

            checkEventWriter();

            Tally.addToCounter("Collector Events", 1);

            ArrayList a = new ArrayList();
            a.Add("internalEventService");
            a.Add(evt);
            a.Add(serviceId);
            a.Add(flavor);
            _eventQueue.enQueue(a);
        }

        //
        // Event from the VC.
        //
        public override void externalEventVC(VirtualCenterEvent evt)
        {
            if (!_enableEvents)
            {
                return;
            }

            checkEventWriter();

            // Queued as the event object itself; eventWriter recognises it by its runtime type
            // name.
            _eventQueue.enQueue(evt);
        }

        //
        // syslog from the UDP collector
        //
        public override void eventSysLog(SyslogEvent evt)
        {
            if (!_enableEvents)
            {
                return;
            }

            checkEventWriter();

            _eventQueue.enQueue(evt);
        }

        //
        // checkEventWriter
        //
        private void checkEventWriter()
        {
            // Locking the queue means two threads calling at once cannot both see null and start
            // two writers.
            lock (_eventQueue)
            {
                if (_eventWriter == null && _enableEvents)
                {
                    _eventWriter = new Thread(new ThreadStart(this.eventWriter));
                    _eventWriter.Name = "CollectionFE: eventWriter";
                    _eventWriter.Priority = ThreadPriority.AboveNormal;
                    _eventWriter.Start();
                }
            }
        }

        //
        // eventWriter
        //
        private void eventWriter()
        {
            try
            {
                // isStopping is checked only between items, so a writer waiting inside deQueue
                // stops only once that call returns or throws.
                while (!isStopping)
                {
                    // get an item
                    object o = _eventQueue.deQueue();

                    // check for our event types
                    if (o.GetType().Name == "ArrayList")
                    {
                        // collector event
                        ArrayList a = (ArrayList)o;
                        // Slot 0 picks the handler, slot 1 is the event, slot 2 the service id and
                        // slot 3 the flavor; a cast that fails here escapes the member loop and
                        // ends the writer.
                        String w = (String)a[0];
                        CollectorEvent evt = (CollectorEvent)a[1];
                        String p = (String)a[2];
                        Event.Flavor flavor = (Event.Flavor)a[3];

                        // now send out the messages
                        for (int i = 0; !isStopping && (i < members.Count); ++i)
                        {
                            try
                            {
                                // Any handler name other than internalEventCollector goes to
                                // internalEventService, so the service id is passed only on that
                                // path.
                                if (w == "internalEventCollector")
                                {
                                    ((BaseFE)members[i]).internalEventCollector(evt, flavor);
                                }
                                else
                                {
                                    ((BaseFE)members[i]).internalEventService(evt, p, flavor);
                                }
                            }
                            catch (Exception e)
                            {
                                // Unlike the other writer errors, this line also names the handler
                                // that failed.
                                NTrace.error("CF040", TID, "FrontEnd failure: " + w + " " + e.Message + ", " + e.StackTrace);
                            }
                        }

                    }
                    else
                    if (o.GetType().Name == "VirtualCenterEvent")
                    {
                        // vc event
                        for (int i = 0; !isStopping && (i < members.Count); ++i)
                        {
                            try
                            {
                                ((BaseFE)members[i]).externalEventVC((VirtualCenterEvent)o);
                            }
                            catch (Exception e)
                            {
                                NTrace.error("CF060", TID, "FrontEnd failure: " + e.Message + ", " + e.StackTrace);
                            }
                        }
                    }
                    else
                    if (o.GetType().Name == "SyslogEvent")
                    {
                        // syslog event
                        for (int i = 0; !isStopping && (i < members.Count); ++i)
                        {
                            try
                            {
                                ((BaseFE)members[i]).eventSysLog((SyslogEvent)o);
                            }
                            catch (Exception e)
                            {
                                NTrace.error("CF070", TID, "FrontEnd failure: " + e.Message + ", " + e.StackTrace);
                            }
                        }
                    }
                    else
                    {
                        // Types are matched by exact simple name, so an object of a class derived
                        // from VirtualCenterEvent or SyslogEvent lands here and is logged and
                        // dropped.
                        NTrace.error("CF075", TID, "Unknown event type: " + o.GetType().Name);
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception outside the per-member catches ends the loop for good; a writer
                // comes back only when a later event call goes through checkEventWriter.
                NTrace.error("CF076", TID, "Exception, " + e.Message + ", " + e.StackTrace);
            }
            _eventWriter = null;
        }

        //
        // shutdown
        //
        public override void shutdown()
        {
            // Set before anything else so the writer and any delivery loop already running stop at
            // their next check.
            isStopping = true;

            // turn off the events
            _eventQueue.shutdown();

            // now shut down the members
            for (int i = 0; i < members.Count; ++i)
            {
                // This loop ignores isStopping, so every member is shut down, each in its own try
                // so one failure doesn't skip the rest.
                try
                {
                    ((BaseFE)members[i]).shutdown();
                }
                catch (Exception e)
                {
                    NTrace.error("CF080", TID, "FrontEnd failure: " + e.Message + ", " + e.StackTrace);
                }
            }
        }
    }
}
