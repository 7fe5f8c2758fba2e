using ixtaNex;
using ixtaNex.CmdServer;
using ixtaNex.Collectors;
using ixtaNex.FrontEnds;
using ixtaNex.ThreadSafeDictionary;

namespace zenleVan
{
    /// <summary>
    /// One enum serves both sensor colours (green, yellow, red) and storage path states (up, down,
    /// redundancy). Its names also act as the accepted health strings in State.
    /// </summary>
    public enum HealthState
    {
        unknown,
        green,
        yellow,
        red,
        
        up,
        down,
        notassigned,
        redundancy,
    }

    /// <summary>
    /// Prepare units to work
    /// </summary>
    public interface IPrepare {

        /// <summary>
        /// Collectors by name, using the shared synchronized dictionary.
        /// </summary>
        SynchronizationDictionary<string, object> CollectorsList { get; }
        
        /// <summary>
        /// Start Collector Engine
        /// </summary>
        void StartCollectors(CollectorEngine engine);

        /// <summary>
        /// Stop Collectors Engine
        /// </summary>
        void StopCollectors();
        /// <summary>
        /// Add new collector to collectors list
        /// </summary>
        /// <param name="FTarget">Pack with info to create collector</param>
        int AddCollectorForMonitoring(FullTarget FTarget, int prepCount, CollectionFE frontEndList, Configuration config, 
            CapabilityMgmt capabilityList, CmdServer cmdServer);

        /// <summary>
        /// Reconnect collector
        /// </summary>
        /// <param name="FTarget">Pack with info to reconnect collector</param>
        /// <param name="oldTargets">the list of the old FTargets, which need to update with new propertes</param>
        int ReconnectCollector(FullTarget FTarget, SynchronizationDictionary<string, FullTarget> oldTargets, int prepCount,
            CollectionFE frontEndList, Configuration config, CapabilityMgmt capabilityList, CmdServer cmdServer);

        /// <summary>
        /// Shut down collector by name
        /// </summary>
        /// <param name="hostName">Name of monitoring unit</param>
        int ShutdownCollector(int rmCount, string hostName);
    }
}
