/*
 * Contract for storing exported metric instances, one at a time or as a sequence, and for fetching
 * per-class repositories by type.
 */
using System;
using System.Collections.Generic;

namespace ixtaNex.FrontEnds
{
  internal interface IPerfMetricStore
  {
    void AddPerformanceData(ExportedMetricClass metricInst);
    void AddPerformanceData<T>(IEnumerable<T> metricInstList) where T : ExportedMetricClass;
    MetricStoreBase GetClassRepository(Type classType);
  }
}
