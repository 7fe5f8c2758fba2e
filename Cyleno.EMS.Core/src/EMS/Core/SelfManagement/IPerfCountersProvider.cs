/*
 * Publishes a performance counter, identified by category, counter and instance name, together
 * with a callback that updates its value. Removes one published counter or all of them.
 */
using System;

namespace Cyleno.EMS.Core.SelfManagement
{
    /// <summary>
    /// Proceeds creation of performance counters.
    /// </summary>
    public interface IPerfCountersProvider
    {
        void Publish(
            string category, string counterName, string instanseName,
            Action<System.Diagnostics.PerformanceCounter> UpdateCounterValue
        );

        void Destroy(string category, string counterName, string instanseName);
        int DestroyAllPublishedInstances();
    }
}
