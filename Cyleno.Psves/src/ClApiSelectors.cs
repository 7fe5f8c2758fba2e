/*
 * Selectors that pick ClientAPI records by name: each keeps the name given at construction and
 * exposes it as Key, and Match compares that name to a record's Name ignoring case, so "Default"
 * matches "DEFAULT".
 */
using System;

using Cyleno.EMS.ClientAPI;

namespace Cyleno.Psves
{
    internal class ClApiMonGroupSelector : ISelector<MonGroupDataContract>
    {
        internal ClApiMonGroupSelector(string monGroupName)
        {
            _monGroupName = monGroupName;
        }

        public object Key
        {
            get { return _monGroupName; }
        }

        public bool Match(MonGroupDataContract monGroup)
        {
            return string.Equals(monGroup.Name, _monGroupName, StringComparison.OrdinalIgnoreCase);
        }

        readonly string _monGroupName;
    }



    internal class ClApiVesConfigPropertySelector : ISelector<ManagerConfigurationDataContract>
    {
        internal ClApiVesConfigPropertySelector(string propertyName)
        {
            _propertyName = propertyName;
        }

        public object Key
        {
            get { return _propertyName; }
        }

        public bool Match(ManagerConfigurationDataContract property)
        {
            return string.Equals(property.Name, _propertyName, StringComparison.OrdinalIgnoreCase);
        }

        readonly string _propertyName;

        /// <summary>
        /// Shared selector for the configuration property named SplitClusters; it holds only its
        /// name, so one instance serves every caller.
        /// </summary>
        internal static readonly ClApiVesConfigPropertySelector SplitClustersProp = new ClApiVesConfigPropertySelector("SplitClusters");
    }
}
