/*
 * Fetches data through a client of type T and parses collected object sets or stats collections.
 */
using System.Collections.Generic;
using ixtaNex;

namespace zenleVan.CollectorsStrategy
{
    public interface ICollectorsStrategy<in T>
    {
        void RetriveData(T client, object param);
        object PerseData(HashSet<object> param);
        VMwareStatsCollection PerseData(VMwareStatsCollection param, Topology topo);
    }
}
