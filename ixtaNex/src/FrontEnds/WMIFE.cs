/*
 * Forwards collector output to WMI and to an event log. performanceInterval and publishSensors
 * turn each interval's raw statistics into exported metric lists and push the non-empty ones into
 * the shared WMI metric store. publishTopology saves the topology as XML and compares it with the
 * previous one. The change events it produces are buffered and released in stages, paced by the
 * counters that endPerformanceInterval advances. All events end in internalEventCollector, which
 * posts to the event-log manager when one exists and otherwise only traces. endPerformanceInterval
 * also starts a thread that emits one notification per enabled class, spread over the collection
 * interval.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using System.Resources;
using System.Xml.Xsl;

using System.Management.Instrumentation;
using System.Management;

using ixtaNex.Listeners;
using ixtaNex.Utils;

namespace ixtaNex.FrontEnds
{
	/// <summary>
	/// initialize registers for settings and then calls onSettingsChange directly, so every flag
	/// and period is set before the first interval arrives.
	/// </summary>
	public class WMIFE : BaseFE, SettingsListener
	{
		private           const string TID			= "WMIFE";
		private           const string WMI_NOTIFICATION_EVENT = "SV110";
		/// <summary>
		/// Non-null only while EnableEventLog is true; whether it is set decides if events reach
		/// the event log, and it also sets the default for RepeatClearEvents.
		/// </summary>
		private           EventLogManager _elm		= null;
		private           bool      _enableWMI;
		private           bool      _repeatClearEvents;
		/// <summary>
		/// Set on the first compare during hour 23 and cleared at any earlier hour, so the
		/// full-compare reset happens once per day.
		/// </summary>
		private           bool      _topoReset		= false;
		/// <summary>
		/// Holds pending "stage2" events; when one is at the head, PutEventInBuffer drops the
		/// host-level buffers and stops buffering.
		/// </summary>
		private           System.Collections.Generic.Queue<CollectorEvent> _discoveryStages;
		/// <summary>
		/// The buffers are dictionaries, so repeated changes for the same key collapse into one
		/// pending event.
		/// </summary>
		private           System.Collections.Generic.Dictionary<string, CollectorEvent> _discoveryPropertiesBuffer;
		private           System.Collections.Generic.Dictionary<string, CollectorEvent> _discoveryObjectMotionBuffer;
		private           System.Collections.Generic.Dictionary<string, CollectorEvent> _rootObjectsTopologyUpdateBuffer;
		private           System.Collections.Generic.Dictionary<string, CollectorEvent> _rootObjectsPropertyUpdateBuffer;
		/// <summary>
		/// Used as a divisor against BaseFE.incrementIndex, so it must be nonzero.
		/// </summary>
		private           int _PropertyUpdateBuffer = 0;								//Default discovery PropertyUpdate cycle every 288 interval(1d)
		/// <summary>
		/// Topology release period in intervals, 4 by default; also a divisor, so it must be
		/// nonzero.
		/// </summary>
		private           int _TopologyUpdateBuffer = 0;
		/// <summary>
		/// Reset to 0 when a first-stage event posts; the second stage waits until this reaches a
		/// multiple of _TopologyUpdateBuffer.
		/// </summary>
		private           int _intervalsAfterFirstStaege = 0;
		private           bool _bShutdown = false;					// Global shutdown flag for all WMI daemon threads
		/// <summary>
		/// Null when no notification run is active; the daemon clears it itself when it finishes.
		/// </summary>
		private           Thread _wmiNotificationDeamon = null;
		
		public override void initialize(String appName, Configuration config, CapabilityMgmt capabilityList)
		{
			base.initialize(appName, config, capabilityList);
			NTrace.post(4,TID,"initialize: "+appName);
			this._discoveryStages			= new System.Collections.Generic.Queue<CollectorEvent>();
			this._discoveryPropertiesBuffer	= new System.Collections.Generic.Dictionary<string, CollectorEvent>();
			this._discoveryObjectMotionBuffer = new System.Collections.Generic.Dictionary<string, CollectorEvent>();
			this._rootObjectsTopologyUpdateBuffer = new System.Collections.Generic.Dictionary<string, CollectorEvent>();
			this._rootObjectsPropertyUpdateBuffer = new System.Collections.Generic.Dictionary<string, CollectorEvent>();
			this._elm						= null;
			this._wmiNotificationDeamon		= null;
			this._bShutdown					= false;
			// With index 0, every modulus check below is true on the first topology publish, since
			// 0 % N == 0.
			BaseFE.incrementIndex			= 0;

			Notify.addSettingsListener( TID, this );
			this.onSettingsChange() ;
		}
		
		public void onSettingsChange()
		{
			RegistryAccess ra           = RegistryAccess.getInstance();
			bool           enableElm    = ra.getBoolean( "Collector/GlobalSettings", "EnableEventLog",    true );
			if ( enableElm ) {
				// The manager is created and registered only once; turning the setting off drops
				// the reference.
				if ( this._elm == null ) {
				  this._elm = new EventLogManager();
				  this._elm.register();
				}
			}
			else {
				this._elm = null;
			}
			this._enableWMI        = ra.getBoolean( "Collector/GlobalSettings", "EnableWMI",         true );
			// RepeatClearEvents defaults to true when there is no event-log manager and to false
			// when there is one.
			bool check             = this._elm != null ? false : true;
			this._repeatClearEvents = ra.getBoolean( "Collector/GlobalSettings", "RepeatClearEvents", check );
			this._PropertyUpdateBuffer = ra.getInt( "Collector/GlobalSettings", "PropertyUpdateBuffer", 288 );
			this._TopologyUpdateBuffer = ra.getInt( "Collector/GlobalSettings", "TopologyUpdateBuffer", 4 );
		}
		
		// This is where guests are sensed.
		public override void performanceInterval( VMwareStatsCollection istats )
		{
			if ( this._enableWMI ) {
				NTrace.post( 3, TID, "Begin WMIFE performanceInterval" ) ;
			}
			else {
				NTrace.post( 3, TID, "performanceInterval: data collection suppressed" ) ;
				return ;
			}
            if (istats == null)
            {
                NTrace.post(3, TID, "performanceInterval: Empty stats, data collection suppressed");
                return;
            }
			int tallyIndex         = Tally.startTimer( "WMI_performanceInterval" ) ;
			ExportedStatsCollection xstats = new ExportedStatsCollection( istats ) ;
			
			// datastorePublish selects one of two sets: cluster, host and VM metrics, or the
			// datastore metrics only.
			if ( !istats.datastorePublish) {
				// The lowercased compare makes the match case-insensitive; these targets skip only
				// the cluster metric and still export the rest.
				if ( istats.targetType.ToLower() == "esx:api0" ) {
					NTrace.post( 3, TID, "Skipping cluster gen for " + istats.targetType ) ;
				}
				else {
					// Create the compute resource objects
					NTrace.post( 4, TID, "Starting compute resource generation" ) ;
				    if ( xstats.cluster == null ) {
					    NTrace.post( 3, TID, "computeResource field is null, skipping generation") ;
					    }
					else if (xstats.cluster.EntityId.StartsWith("VMCR:")){
						NTrace.post( 4, TID, "Skipping ComputeResource generation") ;
					}
				    else {
						// The cluster is a single object, so it is added directly and not through
						// postToWMI.
						WMIPerformanceDataProvider.Instance.GetWmiMetricStore().AddPerformanceData( xstats.cluster );
					}
				}
				

				this.postToWMI<ResourcePoolMetric>(xstats.resourcePool, "WM060", "resourcePool field is null, skipping generation");
				this.postToWMI<HostPropertiesMetric>(xstats.hostProps , "WM070", "hostProps field is null, skipping host props generation");
				this.postToWMI<HostStatsMetric>(xstats.hostStats, "WM100", "hostStats field is null, skipping host system generation");
				this.postToWMI<HostAdapterStatsMetric>(xstats.hostAdapterStats, "WM130", "hostAdapterStats field is null, skipping host disks generation");
				this.postToWMI<HostNetStatsMetric>(xstats.hostNets, "WM140", "hostNets field is null, skipping net generation");
				this.postToWMI<SensorStatsMetric>(xstats.sensorStats, "WM150", "sensorStats field is null, skipping sensor generation");

				this.postToWMI<VMPropertiesMetric>(xstats.vmProps, "WM155", "guestProps field is null, skipping sensor generation");
				this.postToWMI<VMStatsMetric>(xstats.vmStats, "WM160", "guestStats field is null, skipping vm generation");
				this.postToWMI<DatastoreVmStatsMetric>(xstats.datastoreVmStats, "WM160", "DatastoreVmStats field is null, skipping vmDatastoreStats generation");

				// checkCluster builds the cluster name, or "{empty}", into the log text even when
				// the list turns out to be non-empty.
				this.postToWMI<VMDiskPropertiesMetric>(xstats.vmDiskProps, "WM165", "Cluster:" + checkCluster(xstats) + " props field is empty, skipping generation");
				this.postToWMI<VMDiskStatsMetric>(xstats.vmDisks, "WM170", "Cluster:" + checkCluster(xstats) + " vmDisks field is empty, skipping generation");
				this.postToWMI<VMNetStatsMetric>(xstats.vmNets, "WM180", "Cluster:" + checkCluster(xstats) + " guestNets field is null, skipping generation");

				this.postToWMI<HostDiskStatsMetric>(xstats.hostDisks, "WM130", "hostDisks field is null, skipping host disks generation");
				this.postToWMI<HostSecurityProfileStats>(xstats.hostSecurityProfile, "WM135", "hostSecurityProfile field is null, skipping host disks generation");
				this.postToWMI<VMSnapshotStats>(xstats.vmSnapshotStats, "WM135", "vmSnapshotStats field is null, skipping host disks generation");
			}
			else {
                // need to filter storage cluster, cannot delete due to comparison to previos topology!!
				this.postToWMI<DatastoreClusterMetric>(xstats.hostDSCluster, "WM140", "hostDSCluster field is null, skipping net generation");

				this.postToWMI<DatastoreHostStatsMetric>(xstats.datastoreHostStats, "WM140", "hostDatastore field is null, skipping net generation");
				this.postToWMI<DatastoreStatsMetric>(xstats.hostDSS, "WM140", "hostDSS field is null, skipping net generation");
				this.postToWMI<HostDiskStatsMetric>(xstats.hostDisks, "WM130", "hostDisks field is null, skipping host disks generation");
			}
			Tally.stopTimer( tallyIndex );
			NTrace.post( 3, TID, "End WMIFE performanceInterval" ) ;
		}

		// This is where guests are sensed.
		public override void publishSensors (VMwareStatsCollection istats)
		{
			if ( this._enableWMI ) {
				NTrace.post( 3, TID, "Begin WMIFE publishSensors" ) ;
			}
			else {
				NTrace.post( 3, TID, "publishSensors: data collection suppressed" ) ;
				return ;
			}
            if (istats == null)
            {
                NTrace.post(3, TID, "publishSensors: Empty stats, data collection suppressed");
                return;
            }
            // Only sensor metrics are exported here, timed under the same name as
            // performanceInterval.
            int tallyIndex = Tally.startTimer("WMI_performanceInterval");
            ExportedStatsCollection xstats = new ExportedStatsCollection(istats);
            this.postToWMI<SensorStatsMetric>(xstats.sensorStats, "WM150", "sensorStats field is null, skipping sensor generation");
            Tally.stopTimer(tallyIndex);
            NTrace.post(3, TID, "End WMIFE publishSensors");
		}

		private static string checkCluster(ExportedStatsCollection xstats) {
            return xstats.cluster != null ? xstats.cluster.clusterName : "{empty}";
		}

        private void postToWMI<T>(List<T> classList, string errorId, string errorText) where T : ExportedMetricClass
        {
            // The trace strips the "ixtaNex." prefix, so ixtaNex.VMStatsMetric shows as
            // VMStatsMetric.
            NTrace.post(4, TID, "Starting " + typeof(T).ToString().Replace("ixtaNex.", "") + " generation");
            // A null list and an empty list are treated alike: errorText is traced and nothing is
            // added.
            if (classList == null || classList.Count == 0)
            {
                NTrace.post(3, TID, errorText);
                return;
            }
            WMIPerformanceDataProvider.Instance.GetWmiMetricStore().AddPerformanceData(classList);
        }

		// This is for topology publishing
		public override void publishTopology( Topology newTopo, Topology oldTopo, Topology.Timeline timeline )
		{
			NTrace.post( 3, TID, "Begin WMIFE publishTopology" ) ;
			if ( !this._enableWMI ) {
				NTrace.post( 3, TID, "publishTopology: service suppressed" ) ;
				return ;
			}

			// VM nodes are removed from newTopo itself, so both the saved file and the comparison
			// leave them out.
			if (!RegistryAccess.getInstance().getBoolean("Collector/GlobalSettings", "EnableVMDiscovery", true)) {
				newTopo.RemoveNodeByType(TopologyNode.NodeTypeEnum.VirtualMachine);
			}

			// Saving comes before the comparison; a failed save is logged and does not stop events
			// from being posted.
			SaveOmTopology(newTopo);

			this.PostDiscoveryEvent(newTopo, oldTopo, timeline);
		}

		/// <summary>
		/// Depth-first removal of every node of the given type. A removed node's subtree is not
		/// searched, and true tells the parent to decrement i so the sibling that moved into that
		/// slot is examined. Example: children [VM, B]; removing VM at i=0 makes i -1, then 0,
		/// which is B. An exception is traced and returns false.
		/// </summary>
		private bool RecursiveFilteredTopology(Topology topo,TopologyNode node, TopologyNode.NodeTypeEnum typenode) {
			try {
				if (node.Type == typenode) {
					NTrace.post(4,TID,"Deleting "+ node.Name);
					topo.RemoveChild(node.Parent,node);
					return true;
				}
				else if(node.Children != null && node.Children.Count > 0){
					for (int i = 0; node.Children != null && i < node.Children.Count; i++) {				
						if (RecursiveFilteredTopology(topo,node.Children[i],typenode)){i--;}
					}
				}
				return false;
			} catch(Exception ex){
				NTrace.post(4,TID,string.Format("RecursiveFilteredTopology: Exception occured while removing from topology {0}", ex.Message));
			}
			return false;
		}

		private void PostDiscoveryEvent(Topology newTopo, Topology oldTopo, Topology.Timeline timeline) {
			// Passed by ref so the daily reset can null the caller's oldTopo.
			CheckTimeForFullUpdate(ref oldTopo);
			// At startup, at the daily reset, or when VMs first appear, CompareAndNotify gets a
			// null previous topology instead of the real one.
			if (timeline == Topology.Timeline.starting || checkTopoForced(oldTopo, newTopo))
				oldTopo = null;

			List<string[]> results = newTopo.CompareAndNotify(oldTopo);
			if (results.Count == 0) {
				NTrace.post(3, TID, "No topo changes");
			}
			// run through trapped changes, and clean up.
			bool changed = false;
			foreach (string[] result in results) {
				CollectorEvent stageevent;
				// An SV100 result restarts staging: it resets the stage counter, drops queued
				// stages and all buffers, posts SV100 with result[1], and queues a "stage2" event
				// when any folder exists.
				if (result[0] == "SV100") {
					this._intervalsAfterFirstStaege = 0;
					stageevent = new CollectorEvent(result[0], "", "", "", result[1], "");
					// Setting changed blocks first-stage buffer posting and the host-level flushes
					// for the rest of this call.
					changed = true; //Workaround for net comparer problem
					this._discoveryStages.Clear();
					ClearAllBuffers();
					
					List<TopologyNode> fList = newTopo.GetChildren(newTopo.Root, TopologyNode.NodeTypeEnum.Folder, true);
					if (fList.Count != 0) {
						_discoveryStages.Enqueue(new CollectorEvent("SV100", "", "", "", "stage2", ""));
					}
				} 
				else {
					// A true return stops the loop, so the remaining results of this comparison
					// are dropped.
					if (this.PutEventInBuffer(result, newTopo)){
						break;	
					}
					continue;
				}
				this.internalEventCollector(stageevent, Event.Flavor.normal);
			}
			// The order matters: a post here sets changed, which blocks the next call and the
			// second stage. Example with defaults at incrementIndex 8: 8 % 4 == 0, so the topology
			// buffer is tried; 8 % 288 != 0, so the property buffer is not.
			changed = this.PostFirstStageEventFromBuffer(newTopo, changed, (BaseFE.incrementIndex % this._TopologyUpdateBuffer == 0), _rootObjectsTopologyUpdateBuffer);
			changed = this.PostFirstStageEventFromBuffer(newTopo, changed, (BaseFE.incrementIndex % this._PropertyUpdateBuffer == 0), _rootObjectsPropertyUpdateBuffer);
			this.PostSecondStageEvent(changed);
			// Host-level buffers are flushed only on their own period and only when nothing was
			// posted above; otherwise they keep growing.
			this.PostHostDiscoveryEventsFromBuffer((BaseFE.incrementIndex % this._PropertyUpdateBuffer == 0) && !changed, _discoveryPropertiesBuffer);
			this.PostHostDiscoveryEventsFromBuffer((BaseFE.incrementIndex % this._TopologyUpdateBuffer == 0) && !changed, _discoveryObjectMotionBuffer);

		}

		private bool PutEventInBuffer(string[] tuple, Topology newTopo) {
			// ToArray()[0] is the queue head; a queued "stage2" there discards host-level changes
			// until the stage has posted.
			if (this._discoveryStages.Count > 0 && this._discoveryStages.ToArray()[0].arg0 == "stage2") {
				_discoveryPropertiesBuffer.Clear();
				_discoveryObjectMotionBuffer.Clear();
				return true;
			}

			if (tuple[0] == "SV102" || tuple[0] == "SV104") {
				if (tuple[0] == "SV104") {
					// Clear on an empty buffer does nothing; the Count check keeps at most one
					// "new" entry, so repeated SV104 results collapse into one SV100.
					if (tuple[1] == "new" && this._rootObjectsTopologyUpdateBuffer.Count == 0) {
						this._rootObjectsTopologyUpdateBuffer.Clear();
						this._rootObjectsTopologyUpdateBuffer.Add("new" ,new CollectorEvent("SV100", "", "", "", "new", ""));
					} else if (string.IsNullOrEmpty(tuple[1]) && this._rootObjectsPropertyUpdateBuffer.Count == 0) {
						this._rootObjectsPropertyUpdateBuffer.Clear();
						this._rootObjectsPropertyUpdateBuffer.Add("new", new CollectorEvent("SV100", "", "", "", "new", ""));
					} else if (tuple[1] == "stage2")
                    {
						List<TopologyNode> fList = newTopo.GetChildren(newTopo.Root, TopologyNode.NodeTypeEnum.Folder, true);
						if (fList.Count != 0) {
							this._discoveryStages.Enqueue(new CollectorEvent("SV100", "", "", "", "stage2", ""));
							_discoveryPropertiesBuffer.Clear();
							_discoveryObjectMotionBuffer.Clear();
							return true;
						}		
					} 
				}
				else {
					// SV102 results become SV101 events in the property buffer and SV103 results
					// in the motion buffer, keyed by tuple[1], so the latest change per key wins.
					// Other result IDs are not buffered.
					_discoveryPropertiesBuffer[tuple[1]] = new CollectorEvent("SV101", tuple[1], "", "");
				} 
			} else
				if (tuple[0] == "SV103") {
					_discoveryObjectMotionBuffer[tuple[1]] = new CollectorEvent("SV101", tuple[1], "", "");
				}
			return false;
		}
	
		private bool PostFirstStageEventFromBuffer(Topology newTopo, bool bStagesOnNextCycle,bool condition, Dictionary<string, CollectorEvent> buffer) {
			// Runs only on the period tick and when nothing was posted yet; each buffered event
			// resets the stage counter, requeues "stage2" if folders exist, and posts.
			if (condition && !bStagesOnNextCycle) {
				try {
					foreach (string key in buffer.Keys) {					
					    this._intervalsAfterFirstStaege = 0;
						bStagesOnNextCycle = true; 
						this._discoveryStages.Clear();
						List<TopologyNode> fList = newTopo.GetChildren(newTopo.Root, TopologyNode.NodeTypeEnum.Folder, true);
						if (fList.Count != 0) {
							this._discoveryStages.Enqueue(new CollectorEvent("SV100", "", "", "", "stage2", ""));
						}
						internalEventCollector(buffer[key], Event.Flavor.normal);
					}
				} catch (Exception ex) {
					// The exception is traced and swallowed; the return value still shows whether
					// any event was reached.
					NTrace.post(1, TID, "FirstStageEventFromBuffer failed: " + ex);
				} finally {
						// Buffers are cleared only when a stage was queued; with no folders this
						// buffer keeps its entry and posts again on the next tick.
						if (this._discoveryStages.Count > 0) {
						  ClearAllBuffers();							
						}
				}
			}
			return bStagesOnNextCycle;
		}

		private void PostSecondStageEvent(bool bStagesOnNextCycle) {
			// Posts at most one queued stage per call. Example: once a first stage resets the
			// counter to 0, with the default of 4, "stage2" posts on the first call where the
			// counter is 4, 8 and so on and nothing new was posted.
			if (!bStagesOnNextCycle && this._discoveryStages.Count > 0 && (this._intervalsAfterFirstStaege % this._TopologyUpdateBuffer == 0)) {
				CollectorEvent discoveryStagesevent = this._discoveryStages.Dequeue();
				this.internalEventCollector(discoveryStagesevent, Event.Flavor.normal);
			}
		}

		private void PostHostDiscoveryEventsFromBuffer(bool condition, System.Collections.Generic.Dictionary<string, CollectorEvent> buffer) {
			if (condition) {
				foreach (CollectorEvent value in buffer.Values) {
					this.internalEventCollector(value, Event.Flavor.normal);
				}
				buffer.Clear();
			}
		}

		private void CheckTimeForFullUpdate(ref Topology oldTopo) {
			// Uses the hour of DateTimeUtil.Now(); for calls at 22:55, 23:05 and 23:10, only the
			// 23:05 call nulls oldTopo.
			if (DateTimeUtil.Now().Hour < 23) //Reset compare buffer
			{ _topoReset = false; return; }
			if (!this._topoReset) {
				this._topoReset = true;
				oldTopo = null;
			}
		}

		private void SaveOmTopology( Topology newTopo )
		{
			string  newTopoFilename = "";
			try
			{
				string dataDir = getDataDir() ;
				// The path is joined by plain concatenation, so getDataDir's result must end in a
				// separator.
				newTopoFilename = dataDir + "Log" ;
				if ( !Directory.Exists( newTopoFilename ) ) {
					Directory.CreateDirectory( newTopoFilename ) ;
				}
				newTopoFilename += "\\OmTopology.xml" ;
				OmTopology otopo = new OmTopology();
				NTrace.post( 3, TID, "Saving " + newTopoFilename );
				otopo.save( newTopo, newTopoFilename );
			}
			catch ( Exception saveEx )
			{
				// Errors are logged as WM200 and swallowed, so publishing goes on.
				NTrace.error( "WM200", TID, "Save of " + newTopoFilename + " failed, " + saveEx.Message );
			}
		}

		private void ClearAllBuffers()
		{
			NTrace.post(4, TID, "ClearAllBuffers caled");
			// The stage queue is left alone; callers clear it themselves when they need to.
			this._discoveryPropertiesBuffer.Clear();
			this._discoveryObjectMotionBuffer.Clear();
			this._rootObjectsTopologyUpdateBuffer.Clear();
			this._rootObjectsPropertyUpdateBuffer.Clear();
		}

		/// <summary>
		/// Checks theta there is new virtual machines appeared in topology.
		/// If so, this will foce post of topology change event.
		/// </summary>
		/// <param name="oldTopo">creviosu toplogy.</param>
		/// <param name="newTopo">New current topology.</param>
		/// <returns> the result of force checking.</returns>
		private static bool checkTopoForced(Topology oldTopo, Topology newTopo) {
			// True only when the old topology has no VM anywhere under its root and the new one
			// has at least one.
			return null != oldTopo
                    && oldTopo.GetChildren(oldTopo.Root, TopologyNode.NodeTypeEnum.VirtualMachine, true).Count == 0
                    && null != newTopo
                    && newTopo.GetChildren(newTopo.Root, TopologyNode.NodeTypeEnum.VirtualMachine, true).Count > 0;
		}

		//		 This is called at the end of every performanceInterval()
		//		and every publishSensors()
		public override void endPerformanceInterval()
		{
			// most recent time that WMI updated metrics.   Zero if never updated.
			// increment BaseFE.incrementIndex

			BaseFE.incrementIndex = (BaseFE.incrementIndex+1 > int.MaxValue) ? 0 : BaseFE.incrementIndex+1;		//PropUpdateindex type int
			// Both counters advance once per interval; incrementIndex is static on BaseFE, so
			// every front end shares it.
			this._intervalsAfterFirstStaege = (this._intervalsAfterFirstStaege+1 > int.MaxValue) ? 0 : this._intervalsAfterFirstStaege+1;

			// PublishMetricsDataInterval is called only together with starting a new notification
			// run; while an earlier run is still alive, both are skipped for this interval.
			if (this._wmiNotificationDeamon == null) {
				WMIPerformanceDataProvider.Instance.PublishMetricsDataInterval();
				NTrace.post(3, TID, "Initialize WMI notification daemon");
                this._wmiNotificationDeamon = new Thread(new ThreadStart(wmiNotificationDaemon));
                this._wmiNotificationDeamon.Name = "WMIFE.wmiNotificationDaemon";
				this._wmiNotificationDeamon.Start();
			} 

			base.endPerformanceInterval();
		}

		//		Internal messages cannot use wait.  Performance interval may be underway.
		//		We do not want to delay setting an event missing because we are not producing metrics now.
		//		Purpose of endPerformanceInterval() is to wake up listening on the http thread.
		//		Use hint information to select metric profile.....do not need this.
		public override void internalEventCollector( CollectorEvent evt, Event.Flavor flavor )
		{
			// Filters run in order: disabled collection, then downAnother always, then UpAnother
			// unless repeat clear events is on.
			if ( !this._enableWMI ) {
				NTrace.post( 3, TID, "internalEventCollector: data collection suppressed" ) ;
				return ;
			}
			if ( flavor == Event.Flavor.downAnother ) {
				NTrace.post( 4, TID, "internalEventCollector: redundant event suppressed" ) ;
				return ;
			}
			if ( flavor == Event.Flavor.UpAnother   && !this._repeatClearEvents ) {
				NTrace.post( 4, TID, "internalEventCollector: redundant event suppressed" ) ;
				return ;
			}	
			
			NTrace.post( 3, TID, "internalEventCollector: [" + flavor.ToString() + "] " + evt.eventId + ", " + evt.eventMsg ) ;

			if ( this._elm != null ) {
				int tallyIndex      = Tally.startTimer( "ELM_internalEventCollector" ) ;
				Event event1 = Event.lookup( evt.eventId, "collectorEvents.xml" );
				event1.eventSource = "CylenoSource";
				// elmData is positional: slots 2, 3, 5 and 11 are blank, where externalEventVC
				// puts compute resource, datacenter, server and user; arg0 and arg1 go in slots 8
				// and 9, and arg2 adds a thirteenth slot.
				string[] elmData = {
					evt.eventId, DateTimeUtil.Now().ToString(), "", "", evt.hostName,
					"", evt.guestName, evt.uuId, evt.arg0, evt.arg1,
					evt.eventMsg, "", evt.arg2
				};
				this._elm.post("LandaRia", event1, elmData);
				Tally.stopTimer( tallyIndex );
			}
			else {
				// Write the WMI data structures.
				int tallyIndex     = Tally.startTimer( "WMI_internalEventCollector" ) ;
	
				// Without the event-log manager, messages that begin with a SOAP envelope tag are
				// not traced in full.
				if (evt.eventMsg.StartsWith("<SOAP-ENV:")) {
					NTrace.post(4, TID, "internalEventCollector: <SOAP-ENV:...(remainder truncated in trace only );");
					return;
				}
				NTrace.post( 4, TID, "internalEventCollector: " + evt.eventMsg + ", hostname: " + evt.hostName + ", guest: " + evt.guestName ) ;
				Tally.stopTimer( tallyIndex );
			}
		}

		//		Internal messages cannot use wait.  Performance interval may be underway.
		//		We do not want to delay setting an event missing because we are not producing metrics now.
		//		Purpose of endPerformanceInterval() is to wake up listening on the http thread.
		//		Use hint information to select metric profile.....do not need this.
		public override void internalEventService( CollectorEvent evt, string serviceId, Event.Flavor flavor )
		{
			if ( !this._enableWMI ) {
				NTrace.post( 3, TID, "internalEventService: data collection suppressed" ) ;
				return ;
			}
			// Besides its own enabled check, this takes the same path as an internal collector
			// event.
			this.internalEventCollector(evt, flavor);
		}

		//		We do not cache to consolidate over time
		//		so internal messages can feed directly.
		//		If the level is too high we will flush and a command will not happen.
		public override void externalEventVC( VirtualCenterEvent evt )
		{
			if ( !this._enableWMI ) {
				NTrace.post( 3, TID, "externalEventVC: data collection suppressed" ) ;
				return ;
			}
			
			if ( this._elm != null ) {
				int tallyIndex      = Tally.startTimer( "ELM_externalEventVC" ) ;
			
				Event       event1        = null;
				try {
					// A lookup that fails or returns null falls back to a generic Event with cid
					// 2000 and the incoming event ID.
					event1 = Event.lookup(evt.eventId, "vcEvents.xml");      
				} catch { 
				}
				if ( event1 == null ) {
				   event1                = new Event();
				   event1.cid            = 2000 ;
				   event1.eventId        = evt.eventId ;
				}
				// Severity is fixed at 0, and the original severity travels only as text.
				event1.severity          = 0;
				event1.severityText      = evt.severity;
				event1.eventSource       = evt.group;
				string[] elmData = {
					evt.eventId,                DateTimeUtil.Now().ToString(), evt.computeResource, evt.dataCenter, evt.hostName,
					evt.server,                 evt.guestName,                 evt.vmUniqueId,      evt.dvsName,  evt.datastoreName,
					evt.eventMsg,               evt.userName
				};
				this._elm.post("Cyleno VMware", event1, elmData);
				Tally.stopTimer( tallyIndex );
			}
			else {
				int tallyIndex      = Tally.startTimer( "WMI_externalEventVC" ) ;
			
				Tally.stopTimer( tallyIndex );
			}
		}
		
		// This only works with OV Commands (like defaultMetricsProfile), which is no longer used.
		private string mapVcSeverity( string vcSeverity )
		{   
			// The comparison is case-sensitive, so "Error" maps to "Unknown" while "error" maps to
			// "Critical".
			if ( vcSeverity == "info" ) {
				return "Info";
			}
			if ( vcSeverity == "warning" ) {
				return "Warning";
			}
			if ( vcSeverity == "error" ) {
				return "Critical";
			}
			if ( vcSeverity == "user" ) {
				return "User";
			}
			if ( vcSeverity == "alert" ) {
				return "Alert";
			}
			return "Unknown";
		}
		
		// Special streaming message only for ELM
		// We do not cache to consolidate over time
		// so internal messages can feed directly.
		// If the level is too high we will flush and a command will not happen.
		public override void eventSysLog( SyslogEvent evt )
		{
			// Traced before the enabled check, so suppressed syslog messages still show at level
			// 4.
			NTrace.post( 4, TID, "eventSysLog: " + evt.message + ", SenderIP: " + evt.senderIP + ", SeverityDesc: " + evt.severityDesc ) ;
			if ( !this._enableWMI ) {
				NTrace.post( 3, TID, "eventSysLog: data collection suppressed" ) ;
				return ;
			}
			
			if ( this._elm != null ) {
				int tallyIndex      = Tally.startTimer( "ELM_eventSysLog" ) ;
			
				// A new Event is built for each message with no catalogue lookup; severityDesc
				// goes into slot 8 of elmData.
				Event       event1            = new Event();
				event1.eventId            =  "SysLog";               // ELM accepts null to mean SOAP, so cannot be null
				event1.cid                =   900 ;                  // Under OperationsManager general cid for this entity type
				event1.severityText       =   evt.severity.ToString();
				event1.eventMsg           = evt.message;
				event1.eventSource        =  "Syslog";
				string[] elmData = {
					event1.eventId,             DateTimeUtil.Now().ToString(), "", "", evt.hostname,
					"",                         "",                            "", evt.severityDesc, "",
					evt.message,                ""
				};
				this._elm.post("Cyleno VMware", event1, elmData);
				Tally.stopTimer( tallyIndex );
			}
			else {
				int tallyIndex      = Tally.startTimer( "WMI_eventSysLog" ) ;
			
				Tally.stopTimer( tallyIndex );
			}
		}
	
		/// <summary>
		/// A ManualResetEvent stays signalled once Set, so after shutdown every later wait returns
		/// at once.
		/// </summary>
		private EventWaitHandle _threadSleep = new ManualResetEvent(false);

		/// <summary>
		/// The class list is fixed when the run starts. Each of config ids 0 to 16, except
		/// VMProperties, is included when its repeat count is positive and divides incrementIndex.
		/// Example: count 3 is included at index 6 and suppressed at index 7.
		/// </summary>
		public void wmiNotificationDaemon()
		{
			List<CollectorEvent> classlist = new List<CollectorEvent>();
			for (int id = 0; id <= 16; id++)
			{
				string className = (this._config).getFieldName((Configuration.bits)id);
				if (className.CompareTo("VMProperties") != 0) {       // always provide dynamic class with static one
					if ((this._config).isSet((Configuration.bits)id) > 0) {
						int repeatTimes = (this._config).isSet((Configuration.bits)id);
						if (repeatTimes > 0 && BaseFE.incrementIndex % repeatTimes == 0) {
							classlist.Add(new CollectorEvent(WMI_NOTIFICATION_EVENT, "", "", "", className, ""));
						}
						else {
							if (repeatTimes == 0) {
								NTrace.post(3, TID, "Reporting of class '" + className + "' suppressed by option");
							}
							if (repeatTimes > 0 && BaseFE.incrementIndex % repeatTimes != 0) {
								NTrace.post(3, TID, "Reporting of class '" + className + "' suppressed by interval setting.");
							}
						}
					}
				}
			}

			int intervalSec = Singleton<RegistrySettings>.Instance.CollectionInterval;

			// Integer seconds between notifications. Example: 300 s and 4 classes give 60 s, so
			// events go out at 0, 60, 120 and 180 s, with no wait after the last, and the run ends
			// before the next interval.
			int period = intervalSec / (classlist.Count + 1);
			NTrace.post(3, TID, "WMI notification daemon started with period: " + period);
			int counter = 0;
			foreach (CollectorEvent evt in classlist) {
				if (this._bShutdown) {
					break;
				}
				NTrace.post(3, TID, "WMI notification daemon: notify - " + evt.arg0);
				this.internalEventCollector(evt, Event.Flavor.normal);

				if (++counter < classlist.Count) {
					try {
						// Returns early once shutdown sets the event; any exception from the wait
						// is ignored.
						_threadSleep.WaitOne(period * 1000, true);
					}
					catch (Exception) {
					}
				}
			}
			NTrace.post(3, TID, "WMI notification daemon finished");
			// Clearing the reference lets the next endPerformanceInterval start a new run.
			this._wmiNotificationDeamon = null;
		}

		public override void shutdown() {
			// Set comes first to wake the daemon from its wait; _bShutdown then stops it before
			// the next event, and the singleton provider is disposed last.
			_threadSleep.Set();
			NTrace.post(4, TID, "shutdown: ");
			// Self clearing.  We only have internal events.
			this._bShutdown = true;						// kicks off shutdown
			WMIPerformanceDataProvider Provider = WMIPerformanceDataProvider.Instance;
			Provider.Dispose();
		}
	}
}
