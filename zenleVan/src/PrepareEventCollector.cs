/*
 * Keeps one event collector per target hostname, plus a per-pass queue of collectors still to be
 * started. CollectorsPrepareTask.PrepareCollectors clears CollectorsListForStarting first. It then
 * calls ShutdownCollector for hosts that left the target list, ReconnectCollector for hosts seen
 * before and AddCollectorForMonitoring for new hosts. StartCollectors afterwards starts only what
 * that pass queued. Each method takes the caller's running prepCount or rmCount and returns it
 * updated.
 */
using System;
using zenleVan.Collectors;
using ixtaNex;
using ixtaNex.Collectors;
using ixtaNex.FrontEnds;
using ixtaNex.ThreadSafeDictionary;

namespace zenleVan
{
	public class PrepareEventCollector : IPrepare
	{
		private const string TID = "PEC";
		private SynchronizationDictionary<string, object> _collectors = new SynchronizationDictionary<string, object>();
		private SynchronizationDictionary<string, object> _collectorsForStarting = new SynchronizationDictionary<string, object>();

		/// <summary>
		/// Both list properties fall back to a fresh empty dictionary when the field is null, so
		/// callers get no null; that fallback is not stored.
		/// </summary>
		public SynchronizationDictionary<string, object> CollectorsList => _collectors ?? new SynchronizationDictionary<string, object>();

		public SynchronizationDictionary<string, object> CollectorsListForStarting => _collectorsForStarting ?? new SynchronizationDictionary<string, object>();

		public int AddCollectorForMonitoring(FullTarget fTarget, int prepCount, CollectionFE frontEndList, Configuration config, CapabilityMgmt capabilityList, ixtaNex.CmdServer.CmdServer cmdServer)
		{
			if (fTarget != null)
			{
				var hostname = fTarget.target.hostname;
				NTrace.post(NTrace.SeverityLevel.info, TID, "PrepareEventCollector.CreateCollector: creating new VCEventCollector for " + hostname);
				var collector = EventFactory.factory(
					fTarget.typeId,
					fTarget.target,
					frontEndList);
				// The count rises as soon as the factory returns, even if the Add below fails, so
				// prepCount counts created collectors rather than registered ones.
				prepCount++;
				try
				{
					_collectors.Add(hostname, collector);
					// Queuing here is what makes StartCollectors start this collector; the queue
					// is emptied at the start of every prepare pass.
					_collectorsForStarting.Add(hostname, collector);
				}
				catch (Exception e)
				{
					NTrace.post(NTrace.SeverityLevel.error, TID, "PrepareEventCollector.CreateCollector failed, " + e.Message);
				}
			}
			else
			{
				NTrace.post(NTrace.SeverityLevel.info, "TID", "PrepareEventCollector.CreateCollector: FTarget is null");
			}
			return prepCount;
		}

		public int ReconnectCollector(FullTarget fTarget, SynchronizationDictionary<string, FullTarget> oldTargets, int prepCount, CollectionFE frontEndList, Configuration config, CapabilityMgmt capabilityList, ixtaNex.CmdServer.CmdServer cmdServer)
		{
			if (fTarget != null && oldTargets != null)
			{
				var hostname = fTarget.target.hostname;
				// The caller uses this path only for hostnames present in oldTargets, so the
				// indexer finds an entry. A CompareTo result of zero means the target is
				// unchanged, and nothing is rebuilt or restarted.
				if (fTarget.target.CompareTo(oldTargets[fTarget.target.hostname].target) != 0)
				{
					var collector = EventFactory.factory(fTarget.typeId,
						fTarget.target,
						frontEndList);
					// The new collector takes the stored one's place under the same hostname. The
					// returned previous collector is detached from Notify and shut down, so the
					// old one stops once the new one is queued. prepCount is not raised for a
					// replacement.
					var removedCollector = CollectorsList.UpdateSpec(hostname, collector);
					_collectorsForStarting.Add(hostname, collector);
					if (removedCollector != null)
					{
						var removeEventCollector = (VcEventCollectorBase)removedCollector;
						NTrace.post(NTrace.SeverityLevel.info, TID, "PrepareEventCollector.ReconnectCollector: removing VC Collector for " + removeEventCollector.Hostname);
						Notify.removeAll(removeEventCollector);
						try
						{
							removeEventCollector.shutdown();
						}
						catch (Exception e)
						{
							NTrace.post(NTrace.SeverityLevel.error, TID, "PrepareEventCollector.CreateCollector failed while shutting down of collector, " + e.ToString());
						}
					}
				}
			}
			else
			{
				NTrace.post(NTrace.SeverityLevel.info, TID, "PrepareEventCollector.ReconnectCollector: FTarget is null");
			}
			return prepCount;
		}

		public void StartCollectors(CollectorEngine engine)
		{
			try
			{
				// Iterates a snapshot so the queue can change while collectors start. A failed
				// start is logged and the loop moves on to the next host; a stopping engine ends
				// the loop.
				var collectors = _collectorsForStarting.Clone();
				foreach (var item in collectors.Keys)
				{
					if (CollectorEngine.isStopping())
						break;

					var collector = (VcEventCollectorBase)collectors[item];
					try
					{
						collector.start();
					}
					catch (Exception ex)
					{
						NTrace.error("SV140", TID, "Thread may be running, target: " + item + ", " + ex.Message + "\r\n" + ex.StackTrace);
					}
				}
			}
			catch (Exception e)
			{
				NTrace.error("SV080", TID, "PrepareEventCollector.StartCollectors failed: " + NTrace.getMessage(e) + "\r\n" + e.StackTrace);
			}
		}

		public void StopCollectors()
		{
			if (_collectors != null)
				_collectors.shutdown();
		}

		public int ShutdownCollector(int rmCount, string hostName)
		{
			// RemoveSpec takes the collector out of the list and returns it; a null result is
			// logged as a missing key.
			var obj = _collectors.RemoveSpec(hostName);
			if (obj != null)
			{
				var evCol = (VcEventCollectorBase)obj;

				// detach the observers
				NTrace.post(NTrace.SeverityLevel.info, TID, "PrepareEventCollector.ShutdownCollector: removeCollector: Called for " + hostName);
				Notify.removeAll(evCol);
				NTrace.post(NTrace.SeverityLevel.info, TID, "PrepareEventCollector.ShutdownCollector: removeCollector: Removing " + hostName);
				rmCount++;
				// Observers are already detached and the count already raised before this throw.
				// PrepareCollectors catches the exception and ignores it while the engine is
				// stopping, which ends the removal loop.
				if (CollectorEngine.isStopping())
					throw new Exception("bye");

				try
				{
					if (rmCount != 0)
						evCol.shutdown();
				}
				catch (Exception sde)
				{
					NTrace.post(NTrace.SeverityLevel.error, TID, "PrepareEventCollector.ShutdownCollector: failed while shutting down of collector, " + sde);
				}

			}
			else
			{
				NTrace.post(NTrace.SeverityLevel.error, TID, $"PrepareEventCollector.ShutdownCollector: events collector with key {hostName} not exist");
			} // end removal

			return rmCount;
		}
	}
}
