using System;

using Cyleno.EMS.ClientAPI;

namespace Cyleno.Psves
{
    /// <summary>
    /// Selects the collector whose Guid equals the given id, ignoring case.
    /// </summary>
    internal class ClApiCollectorSelector : ISelector<CollectorDataContract>
    {
        internal ClApiCollectorSelector(string collectorId)
        {
            _collectorId = collectorId;
        }

        public object Key
        {
            get { return _collectorId; }
        }

        public bool Match(CollectorDataContract collector)
        {
            return string.Equals(collector.Guid, _collectorId, StringComparison.OrdinalIgnoreCase);
        }

        readonly string _collectorId;
    }
}
