/*
 * Keeps one service object per interface type in a static dictionary. The static constructor
 * registers the performance counter provider and the product event log. It runs each registration
 * through PCall so that one failure does not stop the other, then logs any exceptions.
 */
using System;
using System.Collections.Generic;
using Cyleno.EMS.Common;
using Cyleno.EMS.Common.Logging;
using Cyleno.EMS.Common.Utils;
using Cyleno.EMS.Core.EventLogProcessing;
using Cyleno.EMS.Core.SelfManagement;

namespace Cyleno.EMS.Core
{
	/// <summary>
	/// Centralized storage for stateless services
	/// </summary>
	public static class ServiceLocator
	{
		#region Public methods

		public static void RegisterService<T>(T service) where T : class
		{
			Assert.ArgumentNotNull(service, "service");
			// Checks the compile-time T, so callers must register through the interface type.
			// Dictionary.Add throws on a second registration for the same interface.
			if (!typeof(T).IsInterface)
				throw new ArgumentException("service");
			Services.Add(typeof(T), service);
		}

		/// <summary>
		/// The service would be registered only in case it's missed
		/// </summary>
		public static void RegisterServiceIfNotExist<T>(T service) where T : class
		{
			T s_onetime;
			if (!TryGetService<T>(out s_onetime))
				RegisterService<T>(service);
		}

		public static T GetService<T>() where T : class
		{
			T service;
			if (TryGetService(out service))
				return service;
			// Returns null when nothing is registered for T.
			return default(T);
		}

		public static bool TryGetService<T>(out T service) where T : class
		{
			service = default(T);
			object raw;
			if (Services.TryGetValue(typeof(T), out raw))
			{
				T t; // flow like: if (raw is T) { service = (T) raw; return true; }
				service = t = raw as T;
				if (t != null)
					return true;
			}
			return false;
		}

		#endregion

		private static Exception PCall(Action action)
		{
			try
			{
				action();
				return null;
			}
			catch (Exception e)
			{
				// The exception is returned, not thrown, so that TrackExceptions can log it.
				return e;
			}
		}

		private static void TrackExceptions(params Exception[] exceptions)
		{
			if (exceptions != null && exceptions.Length > 0)
			{
				for (int i = 0; i < exceptions.Length; i++)
				{
					var ex = exceptions[i];
					// Null entries mark calls that succeeded.
					if (ex != null)
						NTrace.post(1, TID, ex.Save());
				}
			}
		}

		static readonly string TID = "SLOC";
		
		public const string SERVICE_NOT_FOUND = "'{0}' service not found";

		#region Initialization

		static ServiceLocator()
		{
			TrackExceptions(
				PCall(() =>
				{
					RegisterService<IPerfCountersProvider>(new PerfCountersProvider());
				}),
				PCall(() =>
				{
					RegisterService<IProductEventLog>(new ProductEventLog("Cyleno Virtualization Extensions", "Cyleno Virtualization Extensions"));
				})
			);
		}

		/// <summary>
		/// All static field initializers run before the static constructor body, so this dictionary
		/// exists when registration starts.
		/// </summary>
		static readonly Dictionary<Type, object> Services = new Dictionary<Type, object>();

		#endregion
	}
}
