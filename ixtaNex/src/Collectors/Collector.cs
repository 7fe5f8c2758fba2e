/*
 * Base class for collectors. It stores the target, front end, configuration and capability list
 * given at construction, and offers virtual hooks for subclasses to override. The lifecycle hooks
 * do nothing, and getClusterCount returns 0, so a caller that loops over clusters runs no
 * iterations. The cluster, stats and topology queries throw ArgumentException unless a subclass
 * overrides them.
 */
using System;

using LandaRia;

using ixtaNex;
using ixtaNex.FrontEnds;
using ixtaNex.Listeners;

using Configuration = ixtaNex.Configuration;

using System.Collections;
using System.Collections.Generic;

namespace ixtaNex.Collectors
{
	/// <summary> A simple base class to use as a wrapper around data
	/// gathering actions from other sources.  Normal XML capability
	/// processing only works as a method.
	/// </summary>
	public class Collector : ShutdownListener, IDisposable
	{
		private const string TID = "XCOL";
		/// <summary>
		/// Stays "unknown" until setTargetType is called.
		/// </summary>
		private string _targetType = "unknown";
		public Target _t;
		public BaseFE _frontEnd;	// direct reference
		public string _installedDirectory;
		public Configuration _config;
		public CapabilityMgmt _capabilityList;

		public static Collector factory(Target t, BaseFE frontEnd, string installedDirectory, Configuration config, CapabilityMgmt capabilityList)
		{
			throw new ArgumentException("Collector.factory() not implemented");
		}

		protected Dictionary<string, object> cimCustomQueryResult = new Dictionary<string, object>();

		public Collector(Target t, BaseFE frontEnd, Configuration config, CapabilityMgmt capabilityList)
		{
			_t = t;
			_frontEnd = frontEnd;
			// Taken from Branding's working directory rather than from a constructor argument.
			_installedDirectory = Branding.getInstance().getWorkingDirectory();
			_config = config;
			_capabilityList = capabilityList;
		}

		public virtual void setTarget(Target t)
		{
			_t = t;
		}

		public virtual void setTargetType(string targetType)
		{
			_targetType = targetType;
		}

		public virtual string getTargetType()
		{
			return this._targetType;
		}

		public virtual void prepareCollection(Hashtable excludedHosts) { }
		public virtual void invalidateInventory() { }

		public virtual void startPerformanceInterval(PerformanceDataProcessor server) { }
		public virtual int getClusterCount() { return 0; }
		public virtual string getClusterName(int n) { throw new ArgumentException("from Collector: Not implemented"); }
		public virtual VMwareStatsCollection getStatsForCluster(int n, VMwareStatsCollection oldStats) { throw new ArgumentException("from Collector: Not implemented"); }
		public virtual Topology getTopology() { throw new ArgumentException("from Collector: Not implemented"); }

		public virtual void shutdown() { }
		/// <summary>
		/// This explicit implementation is reachable only through an IDisposable reference or a
		/// using block, and it only forwards to shutdown, so overriding shutdown covers both paths.
		/// </summary>
		void IDisposable.Dispose() { this.shutdown(); }
	}
}
