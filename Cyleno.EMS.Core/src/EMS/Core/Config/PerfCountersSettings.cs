namespace Cyleno.EMS.Core.Config
{
    /// <summary>
    /// Performance counters collection mode settings.
    /// </summary>
    public class PerfCountersSettings : XMLConfigEntry
    {
        /// <summary>
        /// Startup number of seconds to publish performance counters.
        /// </summary>
        public readonly XmlConfigAttributeValue<int> StartupPublishingDelaySec;

        /// <summary>
        /// Default ctor implementation.
        /// </summary>
        /// <param name="path">XPath.</param>
        public PerfCountersSettings(params string[] path) : base(path)
        {
            // This attribute has no default, so reading the delay throws when
            // startupPublishingDelaySec is absent from the node.
            SubElements(StartupPublishingDelaySec = new XmlConfigAttributeValue<int>("startupPublishingDelaySec", ValueAdapter.Integer, true));
        }
    }
}
