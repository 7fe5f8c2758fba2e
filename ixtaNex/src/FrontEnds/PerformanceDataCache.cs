using ixtaNex.FrontEnds;
using System.Collections;
using System.Collections.Generic;

namespace ixtaNex.FrontEnds
{
    /// <summary>
    /// Caches performance data by class and collection interval. Items added during interval N are
    /// returned by RemoveItem once BeginInterval has moved to N+1.
    /// </summary>
    public class PerformanceDataCache
    {
        int intervalNumber;
        Dictionary<Configuration.bits, CacheDataItemCollection> perfDataDictionary;

        public void BeginInterval()
        {
            // Must be called at the start of each interval. RemoveItem reads intervalNumber - 1,
            // so nothing can be taken out before the first call.
            intervalNumber++;
        }

        public int IntervalNumber
        {
            get { return intervalNumber; }
        }

        public PerformanceDataCache()
        {
            perfDataDictionary = new Dictionary<Configuration.bits, CacheDataItemCollection>();
            // Adds an empty collection for every enum name, so the indexer never throws for a
            // defined value.
            foreach (string key in System.Enum.GetNames(typeof(Configuration.bits)))
                perfDataDictionary.Add((Configuration.bits)System.Enum.Parse(typeof(Configuration.bits), key), new CacheDataItemCollection());
        }

        /// <summary>
        /// Adds individual data item or data item in array list to the cache
        /// </summary>
        /// <param name="perfDataClassEnum">type of perf data</param>
        /// <param name="perfDataObject">either data item or arraylist of data items</param>
        public void AddItem(Configuration.bits perfDataClassEnum, object perfDataObject)
        {
            NTrace.post(4, "PDCH",
                "Class added to cache: " + perfDataClassEnum.ToString());

            // A second add in the same interval goes into the existing item. Add then skips it
            // because that instance is already in the list.
            CacheDataItem cacheDataItem = perfDataDictionary[perfDataClassEnum].GetByIntervalNumber(intervalNumber);
            if (cacheDataItem == null)
                cacheDataItem = new CacheDataItem(intervalNumber, perfDataObject);
            else
                cacheDataItem.Add(perfDataObject);
            perfDataDictionary[perfDataClassEnum].Add(cacheDataItem);
        }

        public ArrayList RemoveItem(Configuration.bits perfDataClassEnum)
        {
            NTrace.post(4,
                "PDCH",
                "Class removed from cache: " + perfDataClassEnum.ToString());

            // Drops every item older than the previous interval before reading it. Example: at
            // interval 5, items 0 to 3 are removed and item 4 is returned.
            RemoveOutdatedItems(perfDataClassEnum);
            CacheDataItem item = perfDataDictionary[perfDataClassEnum].GetByIntervalNumber(this.intervalNumber - 1);
            if (item != null)
            {
                ArrayList result = item.DataItem;
                perfDataDictionary[perfDataClassEnum].Remove(item);
                return result;
            }
            // Null means nothing was added in the previous interval, or it was already removed.
            return null;
        }

        /// <summary>
        /// Removes outdated items from cache
        /// </summary>
        /// <param name="perfDataClassEnum"></param>
        void RemoveOutdatedItems(Configuration.bits perfDataClassEnum)
        {
            // Only intervals from 0 upward are checked, so items with a negative interval number
            // are never removed here.
            for (int i = 0; i < this.intervalNumber - 1; i++)
            {
                CacheDataItem outDatecash = perfDataDictionary[perfDataClassEnum].GetByIntervalNumber(i);
                if (outDatecash != null)
                    perfDataDictionary[perfDataClassEnum].Remove(outDatecash);
            }
        }

        /// <summary>
        /// Class represents a collection of cacheDataItems associated with a specific PerformanceDataCache.
        /// Intended for internal use.
        /// </summary>
        internal class CacheDataItemCollection
        {
            public List<CacheDataItem> cacheDataItemInnerList;

            public CacheDataItemCollection()
            {
                cacheDataItemInnerList = new List<CacheDataItem>();
            }

            public CacheDataItemCollection(CacheDataItem cacheDataItem)
                : this()
            {
                cacheDataItemInnerList.Add(cacheDataItem);
            }

            /// <summary>
            /// Gets a cacheDataItem identified by intervalNumber
            /// </summary>
            /// <param name="intervalNumber"></param>
            /// <returns></returns>
            public CacheDataItem GetByIntervalNumber(int intervalNumber)
            {
                foreach (CacheDataItem cacheDataItem in cacheDataItemInnerList)
                    if (cacheDataItem.IntervaNumber == intervalNumber)
                        return cacheDataItem;
                return null;
            }

            public void Add(CacheDataItem cacheDataItem)
            {
                if (!cacheDataItemInnerList.Contains(cacheDataItem))
                    cacheDataItemInnerList.Add(cacheDataItem);
            }

            public void Remove(CacheDataItem cacheDataItem)
            {
                cacheDataItemInnerList.Remove(cacheDataItem);
            }
        }

        /// <summary>
        /// Class represents a cache item that contains objects or list of objects, associated with it 
        /// Intended for internal use
        /// </summary>
        internal class CacheDataItem
        {
            int intervalNumber;
            ArrayList dataItem; // this is an arraylist of objects
            
            public CacheDataItem(int intervalNumber)
                : this(intervalNumber, new ArrayList())
            { }

            /// <summary>
            /// Class constructor
            /// </summary>
            /// <param name="intervalNumber"></param>
            /// <param name="dataItem"></param>
            public CacheDataItem(int intervalNumber, object dataItem)
            {
                this.intervalNumber = intervalNumber;
                // An ArrayList is copied element by element and not nested, so its items become
                // separate entries.
                if (dataItem is ArrayList)
                    this.dataItem = new ArrayList(dataItem as ArrayList);
                else
                    this.dataItem = new ArrayList(new object[] { dataItem });
            }
            public int IntervaNumber
            {
                get { return intervalNumber; }
            }
            public ArrayList DataItem
            {
                get { return dataItem; }
            }

            /// <summary>
            /// Adds an object or list of objects, contained within the class property dataItem, intended for internal use
            /// </summary>
            /// <param name="dataObject"></param>
            public void Add(object dataObject)
            {
                if (dataObject is ArrayList)
                    dataItem.AddRange(dataObject as ArrayList);
                else
                    dataItem.Add(dataObject);
            }
        }
    }
}
