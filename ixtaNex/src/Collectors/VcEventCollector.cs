/*
 * Collects events from one vSphere server target and passes them to the front end. A daemon thread
 * connects through VimClient and builds a property filter on an event history collector rooted at
 * the root folder. It then starts a wait-task thread that polls checkForUpdates with a version
 * string and sleeps between polls, while the daemon waits on a shared handle until the wait task
 * sets _inhale or shutdown clears _okToRun. Received events are sorted, checked against a last key
 * and timestamp kept in SideBar, turned into VirtualCenterEvent records, filtered by
 * registry-driven suppression rules and delivered. A failure or a timed reconnect destroys the
 * filter and connection under a lock shared with the poll, and the daemon loop reconnects.
 */
using ixtaNex;
using System;
using System.Collections;
using System.Threading;
using System.IO;
using System.Xml.Schema;
using ixtaNex.Listeners;
using ixtaNex.Utils;
using VimApi60;

namespace ixtaNex.Collectors
{
    /// <summary>
    /// One instance serves one target. It registers as a settings listener so registry changes are
    /// read again, and Dispose routes to shutdown.
    /// </summary>
    public class VcEventCollector : VcEventCollectorBase, SettingsListener, IDisposable
    {
        /// <summary>
        /// Trace tag passed to every NTrace call in this class, except the first message in
        /// disconnect.
        /// </summary>
        private const string TID = "VCEVT";
        /// <summary>
        /// Property path named in the EventManager PropertySpec that createFilter builds first.
        /// </summary>
        private const string LATESTEVENT_TYPE = "latestEvent";
        /// <summary>
        /// Property of the event history collector that the created filter watches; each reported
        /// change carries that collector's current page of events.
        /// </summary>
        private const string LATESTPAGE_TYPE = "latestPage";
        /// <summary>
        /// Default page size, also used when the registry value EventQueueLimit falls outside 10 to
        /// 2000.
        /// </summary>
        private const int PAGE_SIZE = 150;
        /// <summary>
        /// Reference to the server-side property filter. It is created right after a fresh connect,
        /// and disconnect sets it back to null.
        /// </summary>
        private ManagedObjectReference _filter = null;
        /// <summary>
        /// A null client means disconnected; the daemon loop reconnects on its next pass whenever
        /// this is null.
        /// </summary>
        private VimClient _client = null;
        private string _className;
        /// <summary>
        /// Set by the wait task to make retrieveEvents stop waiting and throw, which drives a
        /// disconnect and reconnect. It is set either when the reconnect period expires or after a
        /// wait-task error.
        /// </summary>
        private bool _inhale = false;
        private bool _enableExcludedHosts = false;
        /// <summary>
        /// True only while a checkForUpdates call is in flight on the wait-task thread.
        /// </summary>
        private bool _waiting = false;
        /// <summary>
        /// Per-target registry flag; when true, ESXHostStorage events from hosts outside the
        /// inclusion list are not suppressed.
        /// </summary>
        private bool _datastoreJobCollector = false;
        /// <summary>
        /// Cleared only by shutdown and set by start; the daemon loop, the retrieveEvents wait loop
        /// and the wait-task loop all check it.
        /// </summary>
        private bool _okToRun = true;
        /// <summary>
        /// Counts completed polls.
        /// </summary>
        private int _heartbeat = 0;
        private Thread _daemon = null;
        private Thread _waitTask = null;
        /// <summary>
        /// Event id to StaticEventDetails map read from the server at the first successful connect.
        /// createVcEvent uses it as the severity fallback when vcEvents.xml has no entry.
        /// </summary>
        private Hashtable _eventDetails = null;
        private bool _enableVcGenericEvents = true;
        private bool _enableVcHostEvents = true;
        private bool _verboseFiltering = true;
        private bool _unknownEvents = true;
        private string _defaultMsgNodeName = "";
        private bool _UseTargetNameInMsgForwarding = true;
        private string _vcServer;
        private bool enableMessageForwarding;
        /// <summary>
        /// Events per collector page, used for SetCollectorPageSize, the VC220 page-full alert and
        /// the key-reset margin in processReceivedEvents.
        /// </summary>
        private int _page_size = PAGE_SIZE;
        /// <summary>
        /// Hours a connection may live before the wait task forces a reconnect; 0 or less turns
        /// this off. onSettingsChange overwrites the initial 4 with the registry value, whose
        /// default is 0.
        /// </summary>
        private int _reconnectPeriod = 4;
        /// <summary>
        /// Manual-reset handle that is set only in shutdown. Once set, every later WaitOne returns
        /// at once, so all sleeps in this class end as soon as shutdown begins.
        /// </summary>
        private EventWaitHandle _threadSleep = new EventWaitHandle(false, EventResetMode.ManualReset);
        /// <summary>
        /// Error recorded by the wait task. The daemon prefers it over its own exception, which
        /// after an inhale is only the generic "Inhale".
        /// </summary>
        private System.Exception _waitTaskException = null;
        /// <summary>
        /// Shared by the checkForUpdates call and disconnect, so the client is never torn down in
        /// the middle of a poll.
        /// </summary>
        private object _lockWhileGetIvent = new object();
        /// <summary>
        /// Minutes of history that the first batch after construction accepts; it is also the
        /// tolerance used when deciding to reset the stored event key.
        /// </summary>
        private double _collectHistoryEventsInterval = 0;
        /// <summary>
        /// True from construction until the first poll finishes. While it is true,
        /// FilterEventsByDateInFirstTime drops events older than the history interval.
        /// </summary>
        private bool _firstTime = false;

        public VcEventCollector(Target t, ixtaNex.FrontEnds.BaseFE _frontEndList) : base(t, _frontEndList)
        {
            _className = GetType().Name;
            _eventDetails = null;
            RegistryAccess ra = RegistryAccess.getInstance();
            // Example: an EventQueueLimit of 5000 or 5 falls back to 150, while 500 is kept.
            _page_size = ra.getInt("Collector/GlobalSettings", "EventQueueLimit", PAGE_SIZE);
            if (_page_size < 10 || _page_size > 2000)
                _page_size = PAGE_SIZE;

            // The hostname is part of the key, so each target's collector has its own listener
            // entry.
            string key = _className + " [" + _target.hostname + "]";
            Notify.addSettingsListener(key, this);
            // Marks the first batch for age filtering. It is set before onSettingsChange so the
            // history interval is already loaded by the time any poll runs.
            _firstTime = true;
            onSettingsChange();
        }

        /// <summary>
        /// Reads every registry-driven flag again; called once from the constructor and later on
        /// settings notifications. Suppression flags apply from the next event, and the reconnect
        /// period is read again on every poll.
        /// </summary>
        public virtual void onSettingsChange()
        {
            RegistryAccess ra = RegistryAccess.getInstance();
            _enableExcludedHosts = ra.getBoolean("Collector/GlobalSettings", "EnableExcludedHosts", false);
            _enableVcGenericEvents = ra.getBoolean("Collector/GlobalSettings", "EnableVcGenericEvents", true);
            _enableVcHostEvents = ra.getBoolean("Collector/GlobalSettings", "EnableVcHostEvents", true);
            _verboseFiltering = ra.getBoolean("Collector/GlobalSettings", "EnableVcVerboseFilter", true);
            _unknownEvents = ra.getBoolean("Collector/GlobalSettings", "EnableUncategorizedEvents", true);
            _collectHistoryEventsInterval = ra.getInt("Collector/GlobalSettings", "CollectHistoryEventsInterval", 30);

            enableMessageForwarding = Singleton<RegistrySettings>.Instance.EnableMessageForwarding;
            _defaultMsgNodeName = Singleton<RegistrySettings>.Instance.DefaultMsgNodeName;
            _UseTargetNameInMsgForwarding = Singleton<RegistrySettings>.Instance.UseTargetNameInMsgForwarding;
            _reconnectPeriod = ra.getInt("Collector/GlobalSettings", "VcReconnectPeriod", 0);
            // Per-target key under Config/VIServers that enables storage-event passthrough for
            // excluded hosts in suppressEvent.
            _datastoreJobCollector = RegistryAccess.getInstance().getBoolean("Config/VIServers/" + _target.hostname, "Datastores", false);
        }

        /// <summary>
        /// Resets _okToRun so a collector that was shut down can be started again, then runs
        /// collectionDaemon on its own named thread.
        /// </summary>
        override public void start()
        {
            _okToRun = true;
            _daemon = new Thread(new ThreadStart(this.collectionDaemon));
            _daemon.Name = _className + ": collectionDaemon";
            _daemon.Start();
        }

        public bool isOkToRun()
        {
            return _okToRun;
        }

        /// <summary>
        /// Main loop. It connects when needed, blocks in retrieveEvents until an inhale or a stop,
        /// and on any exception disconnects, reports the error and sleeps before trying again.
        /// </summary>
        private void collectionDaemon()
        {
            while (isOkToRun())
            {
                try
                {
                    // Connecting happens only while no client exists. A filter is created only
                    // just after a fresh connect, because disconnect clears both the client and
                    // the filter together.
                    if (_client == null)
                    {
                        this.connect();
                        if (_filter == null)
                        {
                            NTrace.post(NTrace.LEVEL_INFO, TID, _className + " Creating event filter");
                            try
                            {
                                _filter = createFilter();
                            }
                            catch (System.Exception e)
                            {
                                NTrace.error("VC250", TID, "retrieveEvents: createFilter failed, " + e.ToString());
                                throw e;
                            }
                        }
                    }
                    // Blocks until the wait task sets _inhale (it then throws) or shutdown clears
                    // _okToRun (it then returns normally and the loop ends).
                    this.retrieveEvents();
                }
                catch (System.Exception ex)
                {
                    // A planned inhale is the reconnect-period case: _inhale is set but no
                    // wait-task error was recorded. Example: after 4 hours connected, the wait
                    // task sets _inhale with _waitTaskException null, so no error event is raised
                    // and no 60-second sleep follows.
                    bool plannedInhale = _inhale && _waitTaskException == null;
                    // The wait-task error is passed on in preference, so ConnectionLostEvent sees
                    // the real cause rather than the "Inhale" exception thrown by retrieveEvents.
                    disconnect(_waitTaskException ?? ex);
                    // ConnectionLostException is left out here because disconnect has already
                    // raised VP210 for it through ConnectionLostEvent.
                    if (!plannedInhale && !((_waitTaskException ?? ex) is ConnectionLostException))
                    {
                        GenerateVcEventCollectorErrorEvent(_waitTaskException ?? ex);
                    }
                    // After a planned inhale, the next loop pass reconnects at once with no sleep. The
                    // wait-task state is cleared so the next wait task starts fresh.
                    if (_inhale)
                    {
                        // Clearing both values here lets the next wait task start with no leftover
                        // inhale state.
                        _inhale = false;
                        _waitTaskException = null;
                        NTrace.post(NTrace.LEVEL_DEBUGGING, TID, "Were in inhale. Maybe connection too long...");
                    }
                    if (!plannedInhale && isOkToRun())
                    {
                        // If no fresh events no exceptions would occur and there would be constant re-connections.
                        // So to maitain consistency in re-connection, sleep for specfic time.
                        // So that there would not be [2 connections - 1 connection - 2 connections - ...]
                        // Forever you get nice pattern to see [2 connections - sleep - 2 connections - sleep -...]
                        Tally.addToCounter("VCEvent Errors", 1);
                        NTrace.post(NTrace.LEVEL_INFO, TID, "Sleeping 60 seconds to prevent thrashing");
                        // Returns early if shutdown sets the handle, so stopping does not wait out
                        // the full 60 seconds.
                        _threadSleep.WaitOne(60000, true);
                    }
                }
            }
            NTrace.post(NTrace.LEVEL_INFO, TID, _className + ".collectionDaemon: stopping");
            // Cleared so that shutdown, which checks _daemon, skips interrupting a thread that has
            // already ended.
            _daemon = null;
        }

        /// <summary>
        /// Raises the VP050 "failed to process events" collector event for this target. Every error
        /// is caught here so that reporting can never break the daemon loop.
        /// </summary>
        private void GenerateVcEventCollectorErrorEvent(System.Exception e)
        {
            try
            {
                NTrace.post(NTrace.LEVEL_ERRORS, TID, "error while getting events: " + e);

                // Choose the Collector that is collecting VC events for this VCenter to create an event.
                Hashtable vcTargetList = TargetManager.getInstance().getInclusions(this._target);
                // The event is raised only when the target has at least one inclusion entry;
                // otherwise only the trace line above is written.
                if (vcTargetList.Count > 0)
                {
                    CollectorEvent vcInvalidPasswordEvent = new CollectorEvent("VP050",
                                                                                    this._target.hostname,
                                                                                    "",
                                                                                    "",
                                                                                    this._target.hostname,
                                                                                    ", failed to process events for vSphere Server " + this._target.hostname);

                    vcInvalidPasswordEvent.VCName = this._target.hostname;
                    _frontEndList.internalEventCollector(vcInvalidPasswordEvent, Event.Flavor.normal);
                }
             }
            catch (System.Exception ex)
            {
                NTrace.post(NTrace.LEVEL_ERRORS, TID, "GenerateVcEventCollectorErrorEvent failed: " + ex);
            }
        }

        /// <summary>
        /// Creates a new VimClient for every connection and logs in to the target. It reads the
        /// stored last event only for the trace line, and loads the server's event declarations
        /// only once per instance. Errors go back to collectionDaemon.
        /// </summary>
        public void connect()
        {
            NTrace.post(NTrace.LEVEL_INFO, TID, _className + " connecting: " + _target.hostname + ":" + _target.port);
            try
            {
                _client = new VimClient();
                _client.connect(_target);
                _vcServer = _target.hostname;
                NTrace.post(2, TID, "Login successful to " + _client.ToString());

                // SideBar keeps the highest processed event key and its UTC timestamp per
                // hostname; processReceivedEvents reads it and updates it.
                Tuple<int, DateTime> details = SideBar.getInstance().getLastEvent(_target.hostname);

                int lastSequence = details.Item1;
                DateTime lastEventTime = details.Item2;
                NTrace.post(NTrace.LEVEL_INFO, TID, "Last sequence number=" + lastSequence + " last timeStamp=" + lastEventTime.ToString());
                // The map survives reconnects; a failed load leaves it null so the next connect
                // tries again, unless the failure came after the map was created.
                if (_eventDetails == null)
                {
                    loadEventDeclarations();
                }
            }
            catch (System.Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Fetches the event manager's description.eventInfo and builds _eventDetails keyed by
        /// event id. On failure it raises VC110 for a non-vCenter target or VC210 for a vCenter,
        /// then rethrows so the connect fails.
        /// </summary>
        private void loadEventDeclarations()
        {
            NTrace.post(NTrace.LEVEL_INFO, TID, "Loading Event Declarations, " + _target.hostname);
            try
            {
                object _o = _client.getObjectProperty(_client.getServiceContent().eventManager, "description.eventInfo");
                StreamWriter _writer = null;
                string _fmt = "{0,-30} {1,-7} {2}";
                if (_writer != null)
                {
                    _writer.WriteLine(_fmt, "EventId", "Level", "Msg Template");
                    _writer.WriteLine(_fmt, "-------", "-----", "------------");
                }

                // A null array from the server is replaced by an empty one below, which gives an
                // empty map that counts as loaded.
                EventDescriptionEventDetail[] _infos = (EventDescriptionEventDetail[])_o;
                _eventDetails = new Hashtable();
                foreach (EventDescriptionEventDetail _ede in _infos ?? new EventDescriptionEventDetail[0])
                {
                    string _eventId = _ede.key;
                    string _category = _ede.category;
                    string _format = _ede.fullFormat;
                    if (_writer != null)
                    {
                        _writer.WriteLine(_fmt, _eventId, _category, _format);
                    }

                    // The category is stored as the severity of StaticEventDetails, and
                    // createVcEvent later uses it as such. A repeated key overwrites the earlier
                    // entry.
                    _eventDetails[_eventId] = new StaticEventDetails(_eventId, _category, _format);
                }

                if (_writer != null)
                {
                    _writer.Close();
                }

                NTrace.post(NTrace.LEVEL_INFO, TID, "Loaded " + _eventDetails.Count + " events.");
            }
            catch (System.Exception e)
            {
                if (!VimClient.isVC(getTargetType()))
                {
                    NTrace.error("VC110", TID, "Cannot load Event Declarations, " + e.ToString());
                    // For a non-vCenter target the hostname is also given as the managed target,
                    // whereas VC210 below leaves that field empty.
                    CollectorEvent eventDescription = new CollectorEvent("VC110", _target.hostname, "", "", _target.hostname, e.Message);
                    eventDescription.VCName = _target.hostname;
                    _frontEndList.internalEventCollector(eventDescription, Event.Flavor.normal);
                }
                else
                {
                    NTrace.error("VC210", TID, "Cannot load Event Declarations, " + e.ToString());
                    CollectorEvent eventDescription = new CollectorEvent("VC210", "", "", "", _target.hostname, e.Message);
                    eventDescription.VCName = _target.hostname;
                    _frontEndList.internalEventCollector(eventDescription, Event.Flavor.normal);
                }
                throw e;
            }
        }

        /// <summary>
        /// Starts the polling thread and then parks the daemon thread in 10-second waits. The
        /// exception thrown on inhale is what makes collectionDaemon disconnect and reconnect.
        /// </summary>
        public void retrieveEvents()
        {
            try
            {
                // Guards against being called before connect or after disconnect has cleared the
                // client.
                if (_client == null)
                    throw new System.Exception("retrieveEvents: null client passed in");

                NTrace.post(NTrace.LEVEL_DEBUGGING, TID, "Starting waitask...");
                _waitTask = new Thread(new ThreadStart(this.waitTask));
                _waitTask.Name = _className + ".waitTask";
                _waitTask.Start();

                NTrace.post(NTrace.LEVEL_DEBUGGING, TID, "Started waitask... Running the loop... : " + (_waitTask == null ? "" : _waitTask.GetHashCode().ToString()));
                // Both flags are written by other threads. The wait ends within 10 seconds of an
                // inhale, or at once on shutdown because the handle stays set.
                while (_okToRun && !_inhale)
                {
                    NTrace.post(NTrace.LEVEL_DEBUGGING, TID, "Enter for sleeping in wait task... : " + (_waitTask == null ? "" : _waitTask.GetHashCode().ToString()));
                    _threadSleep.WaitOne(10000, true);
                }
                if (_inhale)
                {
                    NTrace.post(NTrace.LEVEL_INFO, TID, "Wait task is in inhale" + (_waitTask == null ? "" : _waitTask.GetHashCode().ToString()));
                    throw new System.Exception("Inhale");
                }

                // Reached only on shutdown; a poll still in flight is simply left to finish on its
                // own thread.
                if (_waiting && !_okToRun)
                {
                    NTrace.post(NTrace.LEVEL_DEBUGGING, TID, "Cancel check for update... : " + (_waitTask == null ? "" : _waitTask.GetHashCode().ToString()));
                }
            }
            catch (System.Exception ex)
            {
                NTrace.post(NTrace.LEVEL_DEBUGGING, TID, "Exception occured : " + (_waitTask == null ? "" : _waitTask.GetHashCode().ToString()) + " : "  + ex.Message);
                throw ex;
            }          
        }

        /// <summary>
        /// Polling loop on its own thread. It calls checkForUpdates with the last version seen,
        /// hands the events to processReceivedEvents, sleeps 30 seconds and checks the reconnect
        /// period. Every exit passes through the catch, which signals the daemon through _inhale.
        /// </summary>
        private void waitTask()
        {
            try
            {
                // An empty version asks for the full current state on the first call; later calls
                // pass the version returned last time, so only changes since then arrive.
                string _version = "";
                // The inhale state is reset at thread start so that a value left from the previous
                // connection cannot end the new retrieveEvents wait at once.
                _inhale = false;
                _waitTaskException = null;
                while (isOkToRun())
                {
                    _waiting = true;
                    UpdateSet _updateSet = null;
                    // Holding the lock makes disconnect wait until this call returns before it
                    // destroys the filter and closes the client.
                    lock (_lockWhileGetIvent)
                    {
                        NTrace.post(NTrace.LEVEL_DEBUGGING, TID, "Starting check for update... " + System.Threading.Thread.CurrentThread.ManagedThreadId);
                        _updateSet = _client.checkForUpdates(_version);
                        NTrace.post(NTrace.LEVEL_DEBUGGING, TID, "Ending check for update... " + System.Threading.Thread.CurrentThread.ManagedThreadId);
                    }

                    _waiting = false;
                    _heartbeat++;

                    try
                    {
                        if (_updateSet != null && _updateSet.filterSet != null)
                        {
                            foreach (PropertyFilterUpdate _filter in _updateSet.filterSet)
                            {
                                int eventCountInUpdateSet = 0;
                                // Only the first object in each filter update is read; that is the
                                // single collector object that createFilter registers.
                                foreach (PropertyChange _c in _filter.objectSet[0].changeSet)
                                {
                                    NTrace.post(NTrace.LEVEL_DEBUGGING, TID, "Updateset change name ::" + _c.name.ToString());
                                    // Only assign and add changes carry event pages; any other
                                    // operation is skipped.
                                    if (_c.op.ToString() != "assign" && _c.op.ToString() != "add")
                                    {
                                        NTrace.post(NTrace.LEVEL_DEBUGGING, TID, "Skipped... (Assign or Add)");
                                        continue;
                                    }
                                    // A change value may hold one Event or an Event array, so both
                                    // shapes are handled and passed on as an array.
                                    if (_c.val is VimApi60.Event)
                                    {
                                        eventCountInUpdateSet++;
                                        
                                        // The version is stored before processing. A processing
                                        // failure is caught inside processReceivedEvents, so the
                                        // next poll does not fetch the same page again.
                                        _version = _updateSet.version;
                                        NTrace.post(NTrace.LEVEL_DEBUGGING, TID, "Updateset return only one event");
                                       
                                        processReceivedEvents(new VimApi60.Event[] { (VimApi60.Event)_c.val});
                                    }
                                    else
                                    {
                                        _version = _updateSet.version;
                                        VimApi60.Event[] _events = (VimApi60.Event[])_c.val;
                                        if (_events != null)
                                            eventCountInUpdateSet += _events.Length;
                                        NTrace.post(NTrace.LEVEL_DEBUGGING, TID, "Updateset return list of events");
                                        
                                        processReceivedEvents(_events);
                                    }

                                    if(string.Compare(_version, _updateSet.version) != 0)
                                        _version = _updateSet.version;

                                    NTrace.post(NTrace.LEVEL_DEBUGGING, TID, "Setting version for next event interval... : " +
                                                                    System.Threading.Thread.CurrentThread.ManagedThreadId);
                                    
                                }
                                // This count grows once per event. The page-full alert fires
                                // only when an update held at least _page_size events.
                                if (eventCountInUpdateSet >= _page_size)
                                {
                                    // VC220 reports that a page was full, carrying the page size
                                    // as its message, and it is routed to the VMHOST service of
                                    // this target.
                                    CollectorEvent eventPageFull = new CollectorEvent("VC220", _target.hostname, "", "", _target.hostname, _page_size.ToString());
                                    eventPageFull.VCName = _target.hostname;
									_frontEndList.internalEventService(eventPageFull, "VMHOST:" + _target.hostname, Event.Flavor.normal);
                                }
                            }
                        }
                    }
                    finally
                    {
                        // Cleared even when processing throws, so the age filter applies only to
                        // the first poll's events.
                        _firstTime = false;
                    }

                    // Pause between polls; it is cut short when shutdown sets the handle.
                    _threadSleep.WaitOne(30000, true);
                    if (_client != null && _reconnectPeriod > 0)
                    {
                        // Example: connected at 10:00 with a period of 4, the first check after
                        // 14:00 sets _inhale and throws. Because _inhale is already set, the catch
                        // records no error, which makes the daemon treat this as a planned
                        // reconnect.
                        if (_client.getTimeOfConnection().AddHours(_reconnectPeriod) < DateTimeUtil.Now())
                        {
                            NTrace.post(NTrace.LEVEL_INFO, TID, "ReconnectPeriod: " + _reconnectPeriod.ToString());
                            NTrace.post(NTrace.LEVEL_INFO, TID, "Connected too long, re-connecting to avoid staleness : " +
                                                                System.Threading.Thread.CurrentThread.ManagedThreadId);
                            NTrace.post(NTrace.LEVEL_INFO, TID, "Now=" + DateTimeUtil.Now() + ", connected=" + _client.getTimeOfConnection());
                            _inhale = true;
                            throw new System.Exception("inhale " + System.Threading.Thread.CurrentThread.ManagedThreadId);
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                // A failure is recorded only if no inhale is pending and the collector is still
                // running; errors caused by shutdown or by a planned inhale are dropped.
                if (!_inhale && _okToRun)
                {
                    _waitTaskException = e;
                    _inhale = true;
                    NTrace.error("VC225", TID, _target, "waitTask: " + NTrace.getMessage(e) + "\r\n" + e.StackTrace);
                }
            }
            finally
            {
                NTrace.post(NTrace.LEVEL_DEBUGGING, TID, "WaitTask is null..." + System.Threading.Thread.CurrentThread.ManagedThreadId);
                // Cleared on every exit. retrieveEvents uses it only for trace text.
                _waitTask = null;
            }
        }

        /// <summary>
        /// Filter everything, but the event manager's latest event
        /// </summary>
        private ManagedObjectReference createFilter()
        {
            // we don't need this property, but the filter needs a property match or it won't work
            // if we match everything then it generates a lot of traffic
            PropertySpec _propSpec = new PropertySpec();
            // Only the latestEvent path is requested, not all properties of the event manager.
            _propSpec.all = false;
            _propSpec.type = "EventManager";
            _propSpec.pathSet = new string[] { LATESTEVENT_TYPE };

            // the object to watch is the event manager in the cache
            ObjectSpec _objSpec = new ObjectSpec();
            _objSpec.obj = _client.getServiceContent().eventManager;

            // Now create an event collector for events (the real meat of the API)
            EventFilterSpec _captureEvents = new EventFilterSpec();
            _captureEvents.entity = new EventFilterSpecByEntity();
            _captureEvents.entity.entity = _client.getServiceContent().rootFolder;
            // equivalent to the property collector's "object" being rootFolder and
            // "recursion" being "all".
            _captureEvents.entity.recursion = EventFilterSpecRecursionOption.all;
            // A history collector over the root folder with full recursion gets events for every
            // entity under it; its page size then limits how many events each latestPage holds.
            ManagedObjectReference _collector = _client.createCollectorForEvents(_captureEvents);
            _client.SetCollectorPageSize(_collector, _page_size);
            
            // We also want to see what the event collector is collecting
            PropertySpec _eventPropSpec = new PropertySpec();
            _eventPropSpec.type = _collector.type;
            _eventPropSpec.pathSet = new string[] { LATESTPAGE_TYPE };
            
            // even here we need to match the object watched to the
            // various propspecs
            ObjectSpec _co = new ObjectSpec();
            _co.obj = _collector;
            // The generated proxy sends skip only when skipSpecified is true; skip false makes the
            // collector object itself be reported.
            _co.skip = false;
            _co.skipSpecified = true;

            PropertyFilterSpec _more = new PropertyFilterSpec();
            _more.propSet = new PropertySpec[] { _eventPropSpec };
            _more.objectSet = new ObjectSpec[] { _co };
            ManagedObjectReference _filter = _client.createFilter(_more, true);
            // Done setting up filters

            return _filter;
        }

        /// <summary>
        /// Processes one batch. It sorts by absolute key, drops keys at or below the stored high
        /// key, tracks the new high key and timestamp, passes each new event to EventProc and saves
        /// the new high key once at the end.
        /// </summary>
        private void processReceivedEvents(VimApi60.Event[] eventList)
        {
            NTrace.post(NTrace.LEVEL_DEBUGGING, TID, "Begin processReceivedEvents: " + _target.hostname);
            int hiKey = -1;
            DateTime hiEventTimeStamp = DateTime.MinValue;
            int filteredEventsSkippedCount = 0;
            bool lastSequenceAltered = false;
            if (eventList == null || eventList.Length == 0)
            {
                NTrace.post(2, TID, "processReceivedEvents: list is " + (eventList == null ? "null" : "empty"));
                return;
            }

            NTrace.post(NTrace.LEVEL_DEBUGGING, TID, "processReceivedEvents " + (eventList == null ? "null" : "empty"));
            NTrace.post(NTrace.LEVEL_DEBUGGING, TID, "Total events: " + eventList.Length);

            // Sort event list by abs event key for faster reading
            // If we sort only by key and not abs key, it couldn't handle negative key (descending)
            Array.Sort(eventList, delegate (VimApi60.Event x, VimApi60.Event y) { return Math.Abs(x.key) - Math.Abs(y.key); });

            try
            {
                Tuple<int, DateTime> details = SideBar.getInstance().getLastEvent(_target.hostname);
                hiKey = details.Item1;
                hiEventTimeStamp = details.Item2;

                VimApi60.Event firstEvent = eventList[0];
                // A smallest key far below the stored key suggests the server's key sequence
                // restarted. Example: page 150, stored key 10000, first key 500, 500 + 300 <
                // 10000. If that event is at 12:00 UTC, the interval is 30 and the stored time is
                // 12:10, then 12:30 is at or after 12:10, so the stored key is reset to 0 and the
                // time to 12:00.
                if (Math.Abs(firstEvent.key) + _page_size * 2 < hiKey)
                {
                    if (firstEvent.createdTime.ToUniversalTime().AddMinutes(_collectHistoryEventsInterval) >= hiEventTimeStamp)
                    {
                        NTrace.post(NTrace.LEVEL_DEBUGGING, TID, "Resetting VC event key/timestamp, old value " + hiKey + "/" + hiEventTimeStamp.ToString() + ", new VC Key/TimeStamp 0/" + firstEvent.createdTime.ToUniversalTime().ToString());
                        lastSequenceAltered = true;
                        hiKey = 0;
                        hiEventTimeStamp = firstEvent.createdTime.ToUniversalTime();
                    }
                }

                NTrace.post(NTrace.LEVEL_DEBUGGING, TID, string.Format("Get hiKey [{0}] before filtering list of [{1}] events", hiKey, eventList.Length));
                for (int i = 0; i < eventList.Length; i++)
                {
                    firstEvent = eventList[i];
                    NTrace.post(NTrace.LEVEL_DEBUGGING, TID, string.Format("Compare hiKey [{0}] with abs event key [{1}] . If event key is less or equal, this event will be skipped.", hiKey, firstEvent.key));
                    // Because the list is sorted ascending, a repeated absolute key is skipped
                    // once the first copy has raised hiKey. In the first batch, events older than
                    // the history interval are dropped as well.
                    if (Math.Abs(firstEvent.key) <= hiKey || FilterEventsByDateInFirstTime(firstEvent.createdTime))
                    {
                        NTrace.post(NTrace.LEVEL_DEBUGGING, TID, "Skipping event, [" + firstEvent.key + "] " + firstEvent.fullFormattedMessage);
                        filteredEventsSkippedCount++;
                        continue;
                    }

                    // Event are sent in reverse order from vCenter
                    // The next event isn't guaranteed to come before this one however, so we need to continue 
                    // looking at all received events

                    if (Math.Abs(firstEvent.key) > hiKey)
                    {
                        // Marks the stored key for saving; every event that gets past the skip
                        // check raises hiKey here before it is delivered.
                        lastSequenceAltered = true;
                        hiKey = Math.Abs(firstEvent.key);
                        hiEventTimeStamp = firstEvent.createdTime.ToUniversalTime();
                        NTrace.post(NTrace.LEVEL_DEBUGGING, TID, "Set last key to abs [" + firstEvent.key + "] with TimeStamp [" + firstEvent.createdTime + "]");
                    }

                    EventProc(firstEvent);
                }
            }
            catch (System.Exception ex)
            {
                // Errors are logged but not rethrown, so the key reached before the failure is
                // still saved below and those delivered events are not delivered again.
                NTrace.error("VC240", TID, "processReceivedEvents failed,  " + ex.Message);
                NTrace.post(0, TID, ex.StackTrace);
            }

            if (lastSequenceAltered)
            {
                // Written only when the key changed, either by a reset or by a new event.
                SideBar.getInstance().setLastEvent(_target.hostname, hiKey, hiEventTimeStamp);
            }

            NTrace.post(NTrace.LEVEL_DEBUGGING, TID, "End processReceivedEvent: " + _target.hostname + ", Events skipped=" + filteredEventsSkippedCount);

        }

        /// <summary>
        /// Example: with an interval of 30 and UtcNow at 12:00, an event created at 11:20 UTC is
        /// older than 11:30 and is skipped. After the first poll this always returns false.
        /// </summary>
        private bool FilterEventsByDateInFirstTime(DateTime createdTime)
        {
            NTrace.post(NTrace.LEVEL_DEBUGGING, TID, string.Format(
                "It's firsttime [{0}]. Compare event created time in UTC [{1}] with UTCnow [{2}] " +
                "- collectHistoryEventsInterval [{3}] in minutes. If it's firsttime and event created " +
                "time is less than mintime, that means that event is too old, then it will be skipped.",
                _firstTime, createdTime.ToUniversalTime(), DateTime.UtcNow, _collectHistoryEventsInterval));
            if (_firstTime)
                return DateTime.UtcNow.AddMinutes(-_collectHistoryEventsInterval) > createdTime.ToUniversalTime();
            else
                return false;
        }

        /// <summary>
        /// Builds the event, updates host power state on standby transitions, applies suppressEvent
        /// and sends whatever remains to the front end.
        /// </summary>
        private void EventProc(VimApi60.Event ev)
        {
            VirtualCenterEvent vcEvent = createVcEvent(ev, _vcServer);
            if (vcEvent == null)
            {
                // A null result means the event has no vcEvents.xml entry and uncategorized events
                // are turned off.
                return;
            }

            // Standby state is written before suppressEvent runs, so an entered or exited standby
            // event is judged against the state it sets. If the event has no host, the exception
            // is logged and processing continues.
            if (_client.getVersionApi() >= VcVersion.VMAPI40)
                try
                {
                    if (String.Compare(vcEvent.eventId, "EnteredStandbyModeEvent", true) == 0 || String.Compare(vcEvent.eventId, "DrsEnteredStandbyModeEvent", true) == 0)
                    {
                        StateManager.getInstance().set(StateManager.Family.hostPwr, ev.host.name, "standby", "", false);
                    }
                    if (String.Compare(vcEvent.eventId, "ExitedStandbyModeEvent", true) == 0 || String.Compare(vcEvent.eventId, "DrsExitedStandbyModeEvent", true) == 0)
                    {
                        StateManager.getInstance().set(StateManager.Family.hostPwr, ev.host.name, "poweredOnOrOff", "", false);
                    }
                }
                catch (System.Exception ex)
                {
                    NTrace.post(NTrace.LEVEL_ERRORS, TID, "Exception while getting host for event.\r\n " + ex.Message);
                }

            // Suppressed events are counted inside suppressEvent and never reach the front end.
            if (suppressEvent(vcEvent))
            {
                NTrace.post(NTrace.LEVEL_DEBUGGING, TID, "Suppressing Host event, [" + ev.key + "] " + vcEvent.hostName + ", " + vcEvent.eventMsg);
                return;
            }
            NTrace.post(NTrace.LEVEL_INFO, TID, "Delivering event [" + ev.key + "] " + vcEvent.severity + ": " + vcEvent.eventMsg); 
            Tally.addToCounter("VC2 Events", 1);
            _frontEndList.externalEventVC(vcEvent);
        }

        /// <summary>
        /// Applies the checks in order: excluded hosts, generic events, host events, verbose
        /// severity, then standby state. The first match suppresses the event, and each match adds
        /// to its own counter.
        /// </summary>
        public bool suppressEvent(VirtualCenterEvent vcEvent)
        {
            // For a non-vCenter target createVcEvent sets hostName to the server, so every event
            // from such a target counts as a host event.
            bool HostEvent = !string.IsNullOrEmpty(vcEvent.hostName);
            Hashtable vc_list = TargetManager.getInstance().getInclusions(_target);
            if (vc_list != null && vc_list.Count > 0)
            {
                // Host exclusion applies only to a vCenter target with a non-empty inclusion list
                // and EnableExcludedHosts off. createVcEvent lowercases host names, and the
                // inclusion keys are looked up in lowercase.
                if (VimClient.isVC(getTargetType()) && _enableExcludedHosts == false && HostEvent)
                {
                    if (_datastoreJobCollector == false || vcEvent.group != "ESXHostStorage")
                    {
                        if (!vc_list.ContainsKey(vcEvent.hostName.ToLower()))
                        {
                            Tally.addToCounter("VcExcludedHosts events surpressed", 1);
                            return true;
                        }
                    }
                }
            }

            if (!_enableVcGenericEvents && !HostEvent)
            {
                Tally.addToCounter("VcGeneric events surpressed", 1);
                return true;
            }

            if (_enableVcHostEvents == false && HostEvent)
            {
                Tally.addToCounter("VcHost events surpressed", 1);
                return true;
            }

            if (_verboseFiltering == true && vcEvent.severity == "verbose")
            {
                Tally.addToCounter("VcVerbose events surpressed", 1);
                return true;
            }
            // On API 4.0 and later, while a host is recorded as in standby, all of its events are
            // suppressed except the standby transition events listed below.
            if (_client.getVersionApi() >= VcVersion.VMAPI40)
            {
                if (HostEvent == false)
                    return false;
                string pswitch = StateManager.getInstance().get(StateManager.Family.hostPwr, vcEvent.hostName, false);
                bool epman = (String.Compare(vcEvent.eventId, "EnteredStandbyModeEvent", true) == 0 || String.Compare(vcEvent.eventId, "DrsEnteredStandbyModeEvent", true) == 0
                             || String.Compare(vcEvent.eventId, "ExitedStandbyModeEvent", true) == 0 || String.Compare(vcEvent.eventId, "DrsExitedStandbyModeEvent", true) == 0
                             || String.Compare(vcEvent.eventId, "ExitStandbyModeFailedEvent", true) == 0 || String.Compare(vcEvent.eventId, "DrsExitStandbyModeFailedEvent", true) == 0);
                bool basicTask = (String.Compare(vcEvent.eventId, "EnteringStandbyModeEvent", true) == 0 || String.Compare(vcEvent.eventId, "DrsEnteringStandbyModeEvent", true) == 0
                                  || String.Compare(vcEvent.eventId, "ExitingStandbyModeEvent", true) == 0 || String.Compare(vcEvent.eventId, "DrsExitingStandbyModeEvent", true) == 0);
                // Example: a host marked standby passes EnteringStandbyModeEvent (basicTask) and
                // ExitedStandbyModeEvent (epman) but suppresses an alarm event.
                if (epman == false && HostEvent == true && String.Compare(pswitch, "standby", true) == 0)
                {
                    if (basicTask)
                        return false;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Turns a VimApi60 event into a VirtualCenterEvent with id, severity, group, version and
        /// entity names. It returns null when the event is unknown and uncategorized events are
        /// turned off.
        /// </summary>
        public VirtualCenterEvent createVcEvent(VimApi60.Event theEvent, string server)
        {
            VirtualCenterEvent _vcEvent = new VirtualCenterEvent();
            VcVersion verApi = _client.getVersionApi();
            if (verApi >= VcVersion.VMAPI40)
            {
                // Extensible events carry their real type in eventTypeId; any other event is
                // identified by its proxy class name.
                if (theEvent is EventEx)
                    _vcEvent.eventId = ((EventEx)theEvent).eventTypeId;
                else if (theEvent is ExtendedEvent)
                    _vcEvent.eventId = ((ExtendedEvent)theEvent).eventTypeId;
                else
                    _vcEvent.eventId = theEvent.GetType().Name;
            }
            else
            {
                _vcEvent.eventId = theEvent.GetType().Name;
            }
            _vcEvent.severity = "info";
            Event _ne = null;
            try
            {
                // Severity comes from vcEvents.xml. If lookup throws, or gives null so that the
                // severityText access throws, the catch falls back to the server declaration's
                // category, or "info" when no map is loaded.
                if (verApi == VcVersion.VMAPI50 || verApi == VcVersion.VMAPI40 || verApi == VcVersion.VMAPI60 || verApi == VcVersion.VMAPI70)
                {
                    if (theEvent is EventEx)
                    {
                        _ne = Event.lookup(((EventEx)theEvent).eventTypeId,
                                               "vcEvents.xml");
                    }
                    else if (theEvent is ExtendedEvent)
                    {
                        _ne = Event.lookup(((ExtendedEvent)theEvent).eventTypeId,
                                              "vcEvents.xml");
                    }
                    else
                    {
                        _ne = Event.lookup(_vcEvent.eventId, "vcEvents.xml");
                    }
                    _vcEvent.severity = _ne.severityText;
                }
                else
                {
                    _ne = Event.lookup(_vcEvent.eventId, "vcEvents.xml");
                    _vcEvent.severity = _ne.severityText;
                }

            }
            catch (System.Exception)
            {
                if (_eventDetails == null)
                {
                    _vcEvent.severity = "info";
                }
                else
                {
                    StaticEventDetails _sed = (StaticEventDetails)_eventDetails[_vcEvent.eventId];
                    if (_sed != null)
                    {
                        _vcEvent.severity = _sed.severity;
                    }
                }
            }
            finally
            {
                // Only logs events of API 4.0 to 7.0 whose eventTypeId is null.
                if (verApi == VcVersion.VMAPI50 || verApi == VcVersion.VMAPI40 || verApi == VcVersion.VMAPI60 || verApi == VcVersion.VMAPI70)
                {
                    if ((theEvent) is EventEx && ((EventEx)theEvent).eventTypeId == null)
                        NTrace.post(NTrace.LEVEL_INFO, TID, string.Format("eventTypeId (eventEx) is null of event '{0}'", theEvent.fullFormattedMessage));
                    else if ((theEvent) is ExtendedEvent && ((ExtendedEvent)theEvent).eventTypeId == null)
                        NTrace.post(NTrace.LEVEL_INFO, TID, string.Format("eventTypeId (ExtendedEvent) is null of event '{0}'", theEvent.fullFormattedMessage));
                }
            }
            _vcEvent.timeStamp = theEvent.createdTime.ToString();
            _vcEvent.server = server;
            // Maps the client API version to a version string; any value not listed becomes "2.0".
            switch (verApi)
            {
                case VcVersion.VMAPI70:
                    _vcEvent.vcversion = "7.0";
                    break;
                case VcVersion.VMAPI60:
                    _vcEvent.vcversion = "6.0";
                    break;
                case VcVersion.VMAPI50:
                    _vcEvent.vcversion = "5.0";
                    break;
                case VcVersion.VMAPI40:
                    _vcEvent.vcversion = "4.0";
                    break;
                default:
                    _vcEvent.vcversion = "2.0";
                    break;
            }
            _vcEvent.targetType = _client.typeId;
            _vcEvent.eventMsg = theEvent.fullFormattedMessage;
            // A null _ne means vcEvents.xml has no entry, so the event is published in the VOB
            // group or dropped, depending on EnableUncategorizedEvents.
            if (_ne == null)
            {
                if (_unknownEvents)
                {
                    NTrace.post(NTrace.LEVEL_INFO, TID, "nce are null for event " + _vcEvent.eventId + " in createVCEvent, publishing as VOB event...");
                    _vcEvent.group = "VOB";
                }
                else
                {
                    NTrace.post(NTrace.LEVEL_INFO, TID, "nce are null for event " + _vcEvent.eventId + " in createVCEvent, skipping...");
                    return null;
                }
            }
            else
            {
                _vcEvent.group = _ne.group;
            }
            // The severity of an alarm status change comes from its message, checked in the order
            // green, grey, yellow, red. Example: "from green to red" contains only "to red", so it
            // becomes error.
            if (_vcEvent.eventId == "AlarmStatusChangedEvent")
            {
                if (_vcEvent.eventMsg.ToLower().IndexOf("to green") >= 0)
                {
                    _vcEvent.severity = "info";
                }
                else if (_vcEvent.eventMsg.ToLower().IndexOf("to grey") >= 0)
                {
                    _vcEvent.severity = "warning";
                }
                else if (_vcEvent.eventMsg.ToLower().IndexOf("to yellow") >= 0)
                {
                    _vcEvent.severity = "warning";
                }
                else if (_vcEvent.eventMsg.ToLower().IndexOf("to red") >= 0)
                {
                    _vcEvent.severity = "error";
                }
            }
            if (theEvent.computeResource != null)
            {
                _vcEvent.computeResource = theEvent.computeResource.name;
            }
            if (theEvent.datacenter != null)
            {
                _vcEvent.dataCenter = theEvent.datacenter.name;
            }
            // A directly targeted host reports every event under its own server name; on a vCenter
            // the event's host name is lowercased to match the inclusion keys in suppressEvent.
            if (!VimClient.isVC(getTargetType()))
            {
                _vcEvent.hostName = _vcEvent.server;
            }
            else if (theEvent.host != null)
            {
                _vcEvent.hostName = theEvent.host.name.ToLower();
            }
            if (theEvent.userName != null)
            {
                _vcEvent.userName = theEvent.userName;
            }
            if (theEvent.vm != null)
            {
                _vcEvent.guestName = theEvent.vm.name;
                // Prefixing the server makes the VM id unique across the servers being collected.
                _vcEvent.vmUniqueId = server + ":" + theEvent.vm.vm.Value;
            }
            if (verApi >= VcVersion.VMAPI40)
            {
                if (theEvent.dvs != null)
                {
                    _vcEvent.dvsName = theEvent.dvs.name;
                }
                if (theEvent.ds != null)
                {
                    _vcEvent.datastoreName = theEvent.ds.name;
                    // The datastore URL is looked up in StateManager by datastore name.
                    _vcEvent.datastoreURL = StateManager.getInstance().get(StateManager.Family.dsUrl, _vcEvent.datastoreName, false);
                }
            }
            // The configured node name is used first, with the branded name as the fallback when
            // it is empty.
            _vcEvent.NodeName = _defaultMsgNodeName;
            if (string.IsNullOrEmpty(_vcEvent.NodeName))
            {
                _vcEvent.NodeName = Branding.getInstance().getVEMname();
            }
            return (_vcEvent);
        }

        /// <summary>
        /// Destroys the filter and closes the client under the poll lock, and raises VP210 when the
        /// cause is a lost connection. If the client is already null, the call does nothing.
        /// </summary>
        public void disconnect(System.Exception e)
        {
            NTrace.post(NTrace.LEVEL_DEBUGGING, "VCEV", "Disconnecting, wait task inhale...");
            lock (_lockWhileGetIvent)
            {
                if (_client == null)
                    return;

                if (_filter != null)
                {
                    try
                    {
                        NTrace.post(NTrace.LEVEL_DEBUGGING, TID, _className + " destroy filter");
                        // A failure to destroy the filter is only logged, and _filter is cleared
                        // either way so the next connect builds a new one.
                        _client.destroyFilter(_filter);
                    }
                    catch (System.Exception fe)
                    {
                        NTrace.post(NTrace.LEVEL_ERRORS, TID, "destroyFilter: [" + _target.hostname + "], " + fe.ToString());
                    }
                    finally
                    {
                        _filter = null;
                    }
                }

                try
                {
                    NTrace.post(NTrace.LEVEL_DEBUGGING, TID, _className + " disconnecting: " + _target.hostname + ":" + _target.port);
                    _client.disconnect();

                    // Runs only if client.disconnect returned without error; if that call throws,
                    // no connection-lost event is raised.
                    ConnectionLostEvent(e);
                }
                catch (System.Exception e2)
                {
                    NTrace.post(NTrace.LEVEL_ERRORS, TID, "disconnect: [" + _target.hostname + "], " + e2.ToString());
                }
                finally
                {
                    // Clearing the client is what makes collectionDaemon reconnect on its next
                    // pass.
                    _client = null;
                }
            }
        }

        /// <summary>
        /// Handles only ConnectionLostException. It marks the target red and raises VP210, with
        /// flavor downFirst when the status changes and downAnother when the target was already
        /// red.
        /// </summary>
        private void ConnectionLostEvent(System.Exception e)
        {
            if (e != null && e is ConnectionLostException)
            {
                string oldStatus;
                string status = "red";
                oldStatus = TargetManager.getInstance().setStatus(_target.hostname, status, FullTarget.statusType.e);
                Event.Flavor flavor;
                if (oldStatus == null || oldStatus != status)
                    flavor = Event.Flavor.downFirst;
                else
                    flavor = Event.Flavor.downAnother;

                string eventId = "VP210";
                // The managed target is filled in only for targets of type ESX:api2.
                string mgtTarget = (getTargetType() == "ESX:api2" ? _target.hostname : "");
                NTrace.error("VP210", TID, _target, "connection lost to " + _target.hostname + ", " + NTrace.getMessage(e));
                CollectorEvent ce = new CollectorEvent(eventId, mgtTarget, "", "", _target.hostname, e.Message);
                ce.VCName = _target.hostname;
                _frontEndList.internalEventCollector(ce, flavor);
            }
        }

        /// <summary>
        /// Explicit interface implementation, so Dispose is reached only through an IDisposable
        /// reference.
        /// </summary>
        void IDisposable.Dispose()
        {
            this.shutdown();
        }

        /// <summary>
        /// Clears _okToRun and sets the handle first so every loop and sleep wakes and exits. It
        /// then unregisters the listener, gives the daemon 2 seconds before stopping it forcibly,
        /// and ignores any error from that. Last, it disconnects with a null cause, so no VP210 is
        /// raised.
        /// </summary>
        public override void shutdown()
        {
            _okToRun = false;
            _threadSleep.Set();

            Notify.removeSettingsListener(this);
            try
            {
                if (_daemon != null)
                {
                    _daemon.Interrupt();
                    _daemon.Join(2000);
                    _daemon.Abort();
                }
            }
            catch (System.Exception)
            {
            }
            disconnect(null);
        }

    }


    /// <summary>
    /// Holds one server event declaration. loadEventDeclarations passes the event category in as
    /// severity, and createVcEvent uses that value as its fallback severity.
    /// </summary>
    public class StaticEventDetails
    {
        public string key;
        public string severity;
        public string format;

        public StaticEventDetails(string key, string severity, string format)
        {
            this.key = key;
            this.severity = severity;
            this.format = format;
        }
    } // End class StaticEventDetails
} // End namespace
