/*
 * Singleton holding two PerfMetricStore buffers, so metrics are written into one while readers see
 * the other. Writers use the wrapper from GetWmiMetricStore, which forwards each call to whichever
 * store is current at that moment. PublishMetricsDataInterval clears the idle store and makes it
 * current, so the store just filled becomes the one GetRepositoryForClass reads. The constructor
 * also registers the assembly with WMI instrumentation.
 */
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Management;
using System.Management.Instrumentation;
using System.Reflection;
using System.Runtime.Remoting;
using System.Security.AccessControl;
using System.Security.Permissions;
using System.Threading;

namespace ixtaNex.FrontEnds
{
    internal sealed class WMIPerformanceDataProvider: IDisposable
    {
        #region Constructors and Singleton support
        private WMIPerformanceDataProvider()
        {
            _currentStore = 0;
            _doubleStoreArr[0] = new PerfMetricStore();
            _doubleStoreArr[1] = new PerfMetricStore();
            // The wrapper holds no store of its own and resolves the current one on every call, so
            // callers keep one reference across swaps.
            _metricStore = new MetricStoreWrapper(this);
            var assembly = typeof(WMIPerformanceDataProvider).Assembly;
            // Registers this assembly with System.Management.Instrumentation so its WMI provider
            // classes are exposed.
            InstrumentationManager.RegisterAssembly(assembly);
        }

        public static WMIPerformanceDataProvider Instance
        {
            get { return Nested.instance; }
        }

        private class Nested
        {
            /// <summary>
            /// The empty static constructor keeps the type from being marked beforefieldinit, so
            /// the instance is built on the first read of Instance.
            /// </summary>
            static Nested()
            {
            }

            internal static readonly WMIPerformanceDataProvider instance =
                new WMIPerformanceDataProvider();
        };
        #endregion Constructors and Singleton support

        #region WMI data provider
        private const String TID = "WMIDP";

        private sealed class MetricStoreWrapper: IPerfMetricStore
        {
            private WMIPerformanceDataProvider _dataprovider;
            public MetricStoreWrapper(WMIPerformanceDataProvider provider)
            {
                _dataprovider = provider;
            }

            #region IPerfMetricStore Members
            public void AddPerformanceData(ExportedMetricClass metricInst)
            {
                _dataprovider.GetCurrentWmiMetricStore().AddPerformanceData(metricInst);
            }

            public void AddPerformanceData<T>(IEnumerable<T> metricInstList) where T : ExportedMetricClass
            {
                _dataprovider.GetCurrentWmiMetricStore().AddPerformanceData(metricInstList);
            }

            public MetricStoreBase GetClassRepository(Type classType)
            {
                return _dataprovider.GetCurrentWmiMetricStore().GetClassRepository(classType);
            }
            #endregion
        };

        private MetricStoreWrapper _metricStore;
        private readonly PerfMetricStore[] _doubleStoreArr = new PerfMetricStore[2];
        private int _currentStore;
        public IPerfMetricStore GetWmiMetricStore()
        {
            return _metricStore;
        }
        public void PublishMetricsDataInterval()
        {
            // Example: with store 0 current, store 1 is cleared and becomes current; writers then
            // fill store 1 while readers see store 0. CompareExchange switches only if no other
            // publish changed the index after it was read.
            int read = _currentStore;

            _doubleStoreArr[1 - read].Clear();
            Interlocked.CompareExchange(ref _currentStore, 1 - read, read);
        }

        internal MetricStoreBase GetRepositoryForClass<T>() where T : ExportedMetricClass
        {
            // Reads the store that is not current, the one filled during the previous interval.
            return _doubleStoreArr[1 - _currentStore].GetClassRepository(typeof(T));
        }        
        #endregion WMI data provider

        #region IDisposable implementation
        public void Dispose()
        {
            _doubleStoreArr[0].Clear();
            _doubleStoreArr[1].Clear();
        }
        #endregion

        private IPerfMetricStore GetCurrentWmiMetricStore()
        {
            return _doubleStoreArr[_currentStore];
        }
    };

}
