using System;
using System.Collections;
using System.Collections.Generic;
using System.Management.Instrumentation;
using System.Runtime.InteropServices;
using ixtaNex;

using ixtaNex.FrontEnds;

namespace ixtaNex
{
    /// <summary>
    /// Non-generic part of the MetricStore interface.
    /// </summary>
    interface 
        IMetricStoreClass
    {
        /// <summary>
        /// The actual type of metric that this repository contains
        /// </summary>
        Type ClassType { get; }
    }
    /// <summary>
    /// Base class for a collections of metrics. The actual implementation will
    /// internally keep different sorted lists each for a different kind of 
    /// metric/monitored resource.
    /// 
    /// In order to achieve concurrency without locking on all accesses, every
    /// enumeration operation triggers the copy of the underlying list. The copy is 
    /// actually avoided whenever a prior copy is available and if Clear() hasn't been 
    /// called since the copy that is. Enumeration is where the code spends the most time
    /// in these operations so we are trading memory [for the very short living copies]
    /// for better concurrency. 
    /// </summary>
    abstract class MetricStoreBase : IMetricStoreClass, System.Collections.Generic.IEnumerable<ExportedMetricClass>
    {
        /// <summary>
        /// This one lock guards the dictionary, _storeCopy and both version counters together, so a
        /// copy always matches the version it is stamped with.
        /// </summary>
        private readonly Object Lock = new object(); //This lock object will prevent the manipulation of the metric collection.
        private readonly SortedDictionary<string, ExportedMetricClass> _metricInstanceStore = new SortedDictionary<string, ExportedMetricClass>(); //All metrics, sorted by the entityId.
        /// <summary>
        /// A shared, never-filled list stands for an empty store. Clear resets to it, so the first
        /// enumeration after Clear allocates nothing.
        /// </summary>
        private static readonly List<ExportedMetricClass> EmptyList = new System.Collections.Generic.List<ExportedMetricClass>(0); //An indicator value for empty store sets the list of metric instance's catch for giving instances as "WMI provider" faces the instances.
        private List<ExportedMetricClass> _storeCopy = EmptyList; //Indicates the lastly know valid version of the WMI friendly metric instance catch storage (instance based).
        /// <summary>
        /// The two counters only need to be compared for equality. Any difference means the
        /// snapshot is stale.
        /// </summary>
        private int _version;       //As _metricInstanceStore is modified _version would be incremented  
        private int _copyVersion;   //As new copy _storeCopy is created,  _copyVersion is set to _version
        private const string TID = "WMIEV"; //Trace reference

        /// <summary>
        /// Creates a new metric repository..
        /// </summary>
        public MetricStoreBase()
        {
            _version = _copyVersion = 0;
        }

        /// <summary>
        /// The actual type of metric that this repository contains
        /// </summary>
        public abstract Type ClassType { get; }

        /// <summary>
        /// Adds an ExportedMetricClass instance. The instance could be a different subtypes based on the 
        /// monitored instance (host | virtual machine | vmware manager [vCenter] instance | etc
        /// </summary>
        /// <param name="metricInst"></param>
        public virtual void AddMetricInst(ExportedMetricClass metricInst)
        {
            // A null instance is rejected before the lock is taken. Any other failure while adding
            // is only logged, so the caller never sees it.
            if (metricInst == null) throw new ArgumentNullException("metricInst.");
            try
            {
                NTrace.post(4, TID, this.GetType().ToString() + "-> AddMetricInst, class=" + metricInst.GetType().Name + ", entityId=" + metricInst.EntityId);

                lock (Lock)
                {
                    // The indexer replaces an entry with the same EntityId rather than throwing.
                    // The version is bumped even on replacement, so the next enumeration recopies.
                    // Keys use the default string comparer, so ids that differ only in case are
                    // kept as separate entries.
                    _metricInstanceStore[metricInst.EntityId] = metricInst;
                    _version++;
                }
            }
            catch (Exception fault)
            {
                NTrace.error("WM005", TID, "Publish failure: " + NTrace.getMessage(fault) + ", Source: " + fault.Source);
            }
        }

        /// <summary>
        /// Retrieves metric entity based on the provided entity ID. If no instance is found null is returned.
        /// </summary>
        /// <param name="entityId">Entity's identifier. We don't want exceptions for missing metric instances. GetMetricInst returns null value in this case.</param>
        /// <returns>Metric class instance based on the provided entity id. The Class is "ExportedMetricClass" subtype. Null is returned if the 
        /// provided entityId could not be found.</returns>
        public ExportedMetricClass GetMetricInst(string entityId)
        {
            //We don't want exceptions for missing metric instances. WMI registers missing instances and recalls the provider for the instance.
            if (string.IsNullOrEmpty(entityId)) throw new ArgumentException("Argument 'entityId' null or empty.");

            NTrace.post(4, TID, this.GetType().ToString() + "-> GetMetricInst, entityId=" + entityId);

            lock (Lock)
            {
                ExportedMetricClass res;
                // A missing id returns null instead of throwing, so the bind path can raise its
                // own not-found exception.
                if (_metricInstanceStore.TryGetValue(entityId, out res))
                {
                    return res;
                }
                return null;
            }
        }

        /// <summary>
        /// Clears the repository from any previously found metric instances.
        /// </summary>
        public virtual void Clear()
        {
            lock (Lock)
            {
                _metricInstanceStore.Clear();
                _storeCopy = EmptyList;
                // Setting both counters to 0 makes them equal, so the next copy request returns
                // EmptyList, which matches the now-empty dictionary. After a single add, the
                // versions are 1 and 0, and a new copy is made.
                _version = _copyVersion = 0;
            }
        }

        #region IEnumerable<ExportedMetricClass>
        /// <summary>
        /// Gets "WMI" friedly enumerator for the metric instances that are exposed to "Provider"
        /// Metric stores are generally the concurrency and time consuming construct and Enumerator
        /// is not special by any means. Because of that the accessor to the underlying copy works in an syncronized manner.
        /// </summary>
        /// <returns>Many metric subtypes based interfaces. Those types are ExportedMetricClass subtypes.</returns>
        public virtual IEnumerator<ExportedMetricClass> GetEnumerator()
        {
            // The snapshot is taken under the lock. The enumeration itself runs outside the lock,
            // over a list the store never changes afterwards.
            IList<ExportedMetricClass> metrics = GetMetricInstanceCopy();

            NTrace.post(4, TID, this.GetType().ToString() + "-> Management enumerator call [" + metrics.Count + "]");

            return metrics.GetEnumerator();
        }
        #endregion IEnumerable<ExportedMetricClass>

        #region IEnumerable
        /// <summary>
        /// IEnumerable implementation interface.
        /// </summary>
        /// <returns>WMI friendly list of metrics.</returns>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
        #endregion IEnumerable
        /// <summary>
        /// Generates an syncronized copy of metric instances. The copies are reused if
        /// possible.
        /// </summary>
        /// <returns>An syncronized copy of metric instances i.e. most recent copy.</returns>
        protected virtual IList<ExportedMetricClass> GetMetricInstanceCopy()
        {
            lock (Lock)
            {
                // For example, after three adds since the last copy, _version is 5 and
                // _copyVersion is 2, so the list is rebuilt. Repeated enumerations with no change
                // in between reuse the same list.
                if (this._copyVersion != this._version) //If versions are not the same make a copy
                {
                    SortedDictionary<string, ExportedMetricClass>.ValueCollection metricValues = _metricInstanceStore.Values;
                    NTrace.post(4, TID, this.GetType().ToString() + "-> GetMetricInstanceCopy versions are different. Copy[" + _storeCopy.Count + "], original[" + metricValues.Count + "]");
                    // A new list is built rather than the old one being refilled, because earlier
                    // callers may still be enumerating the previous copy.
                    _storeCopy = new List<ExportedMetricClass>(metricValues);
                    this._copyVersion = this._version;
                }
                return this._storeCopy;
            }
        }    
    }
    /// <summary>
    /// A collection type of metrics. This type is exposed to the client as a WMI 
    /// instance collection. 
    /// </summary>
    /// <typeparam name="T"></typeparam>
    sealed class MetricStore<T>: MetricStoreBase, IMetricStoreClass where T: ExportedMetricClass
    {
        /// <summary>
        /// Creates a new instance of this class.
        /// </summary>
        public MetricStore()
        {
            
        }

        #region IMetricStoreClass Members
        /// <summary>
        /// Gets the type of the exposed metric
        /// </summary>
        public override Type ClassType
        {
            get { return typeof(T); }
        }

        /// <summary>
        /// Adds a new instance of the metric.
        /// </summary>
        /// <param name="metricInst">Class base instance</param>
        public void AddMetricInst(T metricInst)
        {
            // This overload accepts only T. The inherited overload still accepts any
            // ExportedMetricClass.
            base.AddMetricInst(metricInst);
        }

        /// <summary>
        /// Returns a (native) enumerator that returns instances still "found".
        /// </summary>
        /// <returns></returns>
        public override IEnumerator<ExportedMetricClass> GetEnumerator()
        {
            //Reverts any impersonation to the process identity before enumerating.
            ExportedMetricClass.CoRevertToSelf();
            // Impersonation is dropped before the base enumerator takes the lock and copies the
            // list. The CoRevertToSelf return code is ignored.
            return base.GetEnumerator();
        }

        #endregion IMetricStoreClass
    }
}
