using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using zenleVan.Collectors;
using ixtaNex;
using ixtaNex.Collectors;
using ixtaNex.CmdServer;
using ixtaNex.FrontEnds;
using ixtaNex.Listeners;
using ixtaNex.ThreadSafeDictionary;

namespace zenleVan
{
	/// <summary>
	/// Creation of collections of collectors, connect it to front ends
	/// and starts collectors
	/// </summary>
	public class CollectorsPrepareTask : ShutdownListener
	{
		/// <summary>
		/// Trace tag for this class; some calls below pass the literal string "TID" instead of this
		/// value.
		/// </summary>
		private const string TID = "PREP";
		private static volatile CollectorsPrepareTask _instance = null;
		private static object _lock = new object();
		/// <summary>
		/// Targets seen on the previous pass; compared with the fresh list to find hosts that were
		/// removed.
		/// </summary>
		private SynchronizationDictionary<string, FullTarget> _oldTargets = new SynchronizationDictionary<string, FullTarget>();
		private List<IPrepare> _collectorsPrepareEntity = new List<IPrepare>();

		/// <summary>
		/// List order is the order every prepare, reconnect, stop and shutdown call runs in:
		/// metrics first, then events.
		/// </summary>
		private CollectorsPrepareTask()
		{
			_collectorsPrepareEntity.Add(new PrepareMetricCollector());
			_collectorsPrepareEntity.Add(new PrepareEventCollector());
		}

		public static CollectorsPrepareTask Instance
		{
			get
			{
				// The null check is outside the lock and is not repeated inside it, so two threads
				// that both see null can each build an instance.
				if (_instance == null)
					lock (_lock)
						_instance = new CollectorsPrepareTask();
				return _instance;
			}
		}

		/*
		 * Updating file with targets and prepare collectors.
		 */

		public void StartCollectors(CollectionFE frontEndList, Configuration config, CapabilityMgmt capabilityList, CmdServer cmdServer, CollectorEngine engine)
		{
			// No new collectors are prepared or started once the engine is stopping.
			if (CollectorEngine.isStopping())
				return;

			// Targets are reloaded on every call, so each run reflects the current target list.
			var targets = UpdateTarget();
			PrepareCollectors(targets, frontEndList, config, capabilityList, cmdServer);

			foreach (var prepItem in _collectorsPrepareEntity)
			{
				// Runs only after PrepareCollectors, so the event preparer's start list holds just
				// the collectors made or replaced on this pass.
				prepItem.StartCollectors(engine);
			}
		}

		public void RemoveMetricCollector(Collector collector)
		{
			try
			{
				foreach (var prepareMetricCollector in _collectorsPrepareEntity.OfType<PrepareMetricCollector>())
				{
					// A start count of -1 makes the returned count 0 when a collector was found,
					// because ShutdownCollector increments it.
					prepareMetricCollector.ShutdownCollector(-1, collector._t.hostname);
				}
			}
			catch (Exception e)
			{
				NTrace.post(NTrace.SeverityLevel.error, TID, "RemoveMetricCollector error, " + e);
			}
		}

		public void shutdown()
		{
			StopCollectors();
		}

		/*
		 * Update target from the target database file and map returned hash table
		 * into a locked synchronized dictionary
		 */

		private SynchronizationDictionary<string, FullTarget> UpdateTarget()
		{
			NTrace.post(NTrace.SeverityLevel.info, TID, "UpdateTarget: beginning");
			TargetManager.getInstance().loadTargets();
			var hashTargets = TargetManager.getInstance().getFullTargets();

			var Targets = new SynchronizationDictionary<string, FullTarget>();
			// Keys are cast to string, so any key of another type in the returned table throws
			// InvalidCastException here.
			foreach (string key in hashTargets.Keys)
			{
				Targets.Add(key, (FullTarget)hashTargets[key]);
			}

			NTrace.post(NTrace.SeverityLevel.info, TID, "UpdateTarget: end");
			return Targets;
		}

		/*
		 * Do the shutdown of collectors
		 */
		private void StopCollectors()
		{
			if (CollectorEngine.isStopping())
				return;

			if (_collectorsPrepareEntity != null)
				foreach (var prepItem in _collectorsPrepareEntity)
					prepItem.StopCollectors();
		}

		/* 
		 * Check modifications and connections of targets and dispatch front ends.
		 * If there is a target which should exist, but which does not exist anymore, shut down all
		 * the collectors and front ends connected with it.
		 * If there is a new target, create a collector and connect it.
		 * Do not start a new target.. This is because a new target may be in configuration
		 * stage, so only connect it.
		 *
		 * Note: The IF looks for the exceptions relating to the shutting-down event of the service.
		 */

		private void PrepareCollectors(SynchronizationDictionary<string, FullTarget> targets, CollectionFE frontEndList
			, Configuration config, CapabilityMgmt capabilityList, CmdServer cmdServer)
		{
			if (CollectorEngine.isStopping())
				return;

			NTrace.post(NTrace.SeverityLevel.info, "TID", "PrepareCollectors for metrics begin");

			int prepCount = 0, rmCount = 0;
			try
			{
				// Works on a copy, so the Rewrite at the end does not change the set being
				// compared during this pass.
				var oldTargets = _oldTargets.Clone();
				try
				{
					var prepareEventCollector = (PrepareEventCollector)_collectorsPrepareEntity.Single(m => m is PrepareEventCollector);
					// Clearing makes sure event collectors started on an earlier run are not
					// started again.
					prepareEventCollector.CollectorsListForStarting.Clear();
				}
				catch (InvalidOperationException)
				{
					NTrace.post(NTrace.SeverityLevel.info, TID, $"_collectorsPrepareEntity does not contain element with type {nameof(PrepareEventCollector)}");
				}
				catch (Exception e)
				{
					NTrace.post(NTrace.SeverityLevel.error, TID, "_collectorsPrepareEntity.Single() failed, " + e.ToString());
				}


				// On the first pass the old set is empty, so nothing is removed and every host
				// goes through AddCollectorForMonitoring.
				if (oldTargets != null && oldTargets.Count != 0)
				{
					var removeList = FindNewEntries(targets, oldTargets);
					foreach (string hostname in removeList)
					{
						foreach (var prepItem in _collectorsPrepareEntity)
						{
							// ShutdownCollector throws when the engine is stopping; the outer
							// catch below treats that as a normal exit.
							rmCount = prepItem.ShutdownCollector(rmCount, hostname);
						}

					}
				}


				// A null target dictionary is turned into an empty key set, so the loop simply
				// does nothing.
				foreach (string hostname in targets?.Keys ?? new Dictionary<string, FullTarget>().Keys)
				{
					if (CollectorEngine.isStopping())
						break;

					// Known hosts are reconnected and unknown ones are added. Either way every
					// preparer is called, and each one returns the running count.
					if (oldTargets != null && oldTargets.ContainsKey(hostname))
					{
						foreach (var prepItem in _collectorsPrepareEntity)
						{
							prepCount = prepItem.ReconnectCollector(targets[hostname], oldTargets, prepCount, frontEndList, config, capabilityList, cmdServer);
						}
					}
					else
					{
						foreach (var prepItem in _collectorsPrepareEntity)
						{
							prepCount = prepItem.AddCollectorForMonitoring(targets[hostname], prepCount, frontEndList, config, capabilityList, cmdServer);
						}
					}
				}
			}
			catch (Exception ex)
			{
				// While shutting down, exceptions (including the "bye" thrown by
				// ShutdownCollector) are expected, so they are not logged.
				if (CollectorEngine.isStopping())
				{
					; // Ignore and exit
				}
				else
					NTrace.post(NTrace.SeverityLevel.error, "TID", "PrepareCollectors failed, " + ex.Message + ", " + ex.StackTrace);
			}

			NTrace.post(NTrace.SeverityLevel.info, "TID", "PrepareCollectors for metrics and events: done, prepped=" + prepCount + ", removed=" + rmCount);
			// Runs even after a failure. Hosts that failed this pass still count as old next time,
			// so they go through reconnect instead of add.
			_oldTargets.Rewrite(targets); /* this array is used to find the deleted entries */
		}

		/* Find entries which are available in the old list but not in the current list */

		private ArrayList FindNewEntries(SynchronizationDictionary<string, FullTarget> newList, SynchronizationDictionary<string, FullTarget> oldList)
		{
			var removeList = new ArrayList();
			if (oldList != null && oldList.Count > 0)
			{
				foreach (string key in oldList.Keys)
				{
					// A null newList marks every old key for removal.
					if (newList == null || !newList.ContainsKey(key))
					{
						removeList.Add(key);
					}
				}
			}
			NTrace.post(NTrace.SeverityLevel.debug, TID, "FindNewEntries result = " + removeList.Count);
			return removeList;
		}
	}
}
