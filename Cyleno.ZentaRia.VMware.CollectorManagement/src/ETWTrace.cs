/*
 * Gives out one EventProvider for the fixed provider GUID and holds it only through a weak
 * reference.
 */
using System;
using System.Diagnostics.Eventing;

namespace Cyleno.ZentaRia.VMware.CollectorManagement
{
	internal sealed class ETWTrace
	{
		public const string EventProviderId = "{3829D61A-4A1F-41C4-A8A3-CD65A864A74B}";
		private static readonly object Synk = new object();
		private static WeakReference EventProviderRef = null;

		internal static EventProvider GetEventTraceProvider()
		{
			lock (Synk)
			{
				EventProvider evtProvider = null;
				// A new provider is created under the lock when none exists yet or the previous
				// one has been garbage collected.
				if (EventProviderRef == null || (evtProvider = EventProviderRef.Target as EventProvider) == null)
				{
					evtProvider = new EventProvider(Guid.Parse(EventProviderId));
					EventProviderRef = new WeakReference(evtProvider);
				}
				return evtProvider;
			}			
		}
	}
}
