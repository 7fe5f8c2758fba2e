namespace Cyleno.Psves
{
    /// <summary>
    /// Monitoring job properties.
    /// </summary>
    public sealed class MonitoringJob
    {
        /// <summary>
        /// Only this assembly can create jobs. The name is stored unchecked and never changes.
        /// Sockets stays zero and the collector fields and monitored objects stay null until
        /// assigned.
        /// </summary>
        internal MonitoringJob(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Monitoring job name.
        /// </summary>
        public string Name { get; private set; }


        /// <summary>
        /// Cost collector name.
        /// </summary>
        public string CollectorName { get; internal set; }


        /// <summary>
        /// Cost collector identifier.
        /// </summary>
        public string CollectorId { get; internal set; }


        /// <summary>
        /// Total used sockets count.
        /// </summary>
        public int Sockets { get; internal set; }


        /// <summary>
        /// Monitored objects.
        /// </summary>
        public MonitoredObjects MonitoredObjects { get; internal set; }
    }
}
