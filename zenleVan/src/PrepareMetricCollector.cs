/*
 * Keeps one metric collector per target hostname and runs its lifecycle for CollectorsPrepareTask.
 * New hosts get a collector from CollectorFactory and are assigned to the command server. Known
 * hosts have the updated target pushed into their existing collector, and removed hosts are
 * detached and shut down. StartCollectors starts the collectors one by one with a pause between
 * them, and StopCollectors cuts that pause short.
 */
using System;
using System.Threading;
using zenleVan.Collectors;
using ixtaNex;
using ixtaNex.Collectors;
using ixtaNex.CmdServer;
using ixtaNex.FrontEnds;
using ixtaNex.ThreadSafeDictionary;

namespace zenleVan
{
	public class PrepareMetricCollector : IPrepare
	{
		private const string TID = "PMC";
		private SynchronizationDictionary<string, object> _collectors = new SynchronizationDictionary<string, object>();
		/// <summary>
		/// Manual-reset event used as an interruptible sleep between collector starts; once set it
		/// stays signalled, so every later wait returns at once.
		/// </summary>
		private EventWaitHandle _threadSleep = new EventWaitHandle(false, EventResetMode.ManualReset);

		public SynchronizationDictionary<string, object> CollectorsList => _collectors ?? new SynchronizationDictionary<string, object>();

		public int AddCollectorForMonitoring(FullTarget fTarget, int prepCount, CollectionFE frontEndList, Configuration config, CapabilityMgmt capabilityList, CmdServer cmdServer)
		{
			if (fTarget != null)
			{
				var hostname = fTarget.target.hostname;
				// The collector is typed by the target's own typeId, while the command server
				// below is given fTarget.typeId.
				var collector = CollectorFactory.factory(fTarget.target.typeId, fTarget.target, frontEndList, config, capabilityList);
				// Counted as soon as it is created, even if registration below fails.
				prepCount++;
				try
				{
					if (cmdServer != null)
					{
						cmdServer.assignTarget(fTarget.target, fTarget.typeId);
					}
					NTrace.post(NTrace.SeverityLevel.info, TID, "PrepareMetricCollector.AddCollectorForMonitoring: " + hostname + " ready");
					CollectorsList.Add(hostname, collector);
					collector.setTarget(fTarget.target);
				}
				catch (Exception e)
				{
					NTrace.post(NTrace.SeverityLevel.error, TID, "PrepareMetricCollector.AddCollectorForMonitoring failed, " + e.Message);
				}
			}
			else
			{
				NTrace.post(NTrace.SeverityLevel.info, TID, "PrepareMetricCollector.AddCollectorForMonitoring: FTarget is null");
			}
			return prepCount;
		}

		public int ReconnectCollector(FullTarget fTarget, SynchronizationDictionary<string, FullTarget> oldTargets, int prepCount, CollectionFE frontEndList, Configuration config, CapabilityMgmt capabilityList, CmdServer cmdServer)
		{
			if (fTarget != null)
			{
				// An existing collector is kept and handed the new target instead of being
				// rebuilt. A hostname with no collector, for example after an earlier failed Add,
				// is added as new.
				var connectResult = CollectorsList.TryGetValue(fTarget.target.hostname, out object collector);
				if (connectResult)
				{
					var col = (Collector)collector;
					col.setTarget(fTarget.target);
				}
				else
				{
					prepCount = AddCollectorForMonitoring(fTarget, prepCount, frontEndList, config, capabilityList, cmdServer);
				}
			}
			else
			{
				NTrace.post(NTrace.SeverityLevel.info, TID, "PrepareMetricCollector.ReconnectCollector: FTarget is null");
			}
			return prepCount;
		}

		public void StartCollectors(CollectorEngine engine)
		{
			try
			{
				var collectors = CollectorsList.Clone();
				foreach (string item in collectors.Keys)
				{
					if (CollectorEngine.isStopping())
						break;
					var collector = (Collector)collectors[item];
					try
					{
						collector.startPerformanceInterval(engine);
						// Staggers starts by up to 3000 ms each, so four collectors take about 12
						// seconds to start unless StopCollectors signals the event. A failed start
						// is counted in Tally and logged, and the loop continues.
						_threadSleep.WaitOne(3000, true);
					}
					catch (Exception ex)
					{
						Tally.addToCounter("Thread wrap condition", 1);
						NTrace.post(NTrace.SeverityLevel.error, TID, "Thread may be running, target: " + item + ", " + ex.Message + "\r\n" + ex.StackTrace);
					}
				}
			}
			catch (Exception e)
			{
				NTrace.error("SV080", TID, "PrepareMetricCollector.StartCollectors failed " + NTrace.getMessage(e) + "\r\n" + e.StackTrace);
			}
		}

		
		public void StopCollectors()
		{
			// Setting the event first releases a StartCollectors loop blocked in its wait, before
			// the collectors themselves are shut down.
			if (_threadSleep != null)
				_threadSleep.Set();
			if (CollectorsList != null)
				CollectorsList.shutdown();
		}

		public int ShutdownCollector(int rmCount, string hostName)
		{
			object obj = CollectorsList.RemoveSpec(hostName);
			if (obj != null)
			{
				var collector = (Collector)obj;
				// detach the observers
				NTrace.post(NTrace.SeverityLevel.info, TID, "PrepareMetricCollector.ShutdownCollector: Called for " + hostName);
				Notify.removeAll(collector);
				NTrace.post(NTrace.SeverityLevel.info, TID, "PrepareMetricCollector.ShutdownCollector: Removing " + hostName);
				rmCount++;
				// The collector is already out of the list and detached when this throws; the
				// caller ignores the exception while stopping.
				if (CollectorEngine.isStopping())
					throw new Exception("bye");
				try
				{
					if (rmCount != 0)
						collector.shutdown();
				}
				catch (Exception sde)
				{
					NTrace.post(NTrace.SeverityLevel.error, TID, "PrepareMetricCollector.ShutdownCollector failed, " + sde);
				}
			}
			else
			{
				NTrace.post(NTrace.SeverityLevel.error, "PEC", $"PrepareMetricCollector.ShutdownCollector: events collector with key {hostName} not exist");
			}

			return rmCount;
		}
	}
}
