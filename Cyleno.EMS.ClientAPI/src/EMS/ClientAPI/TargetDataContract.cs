/*
 * A target record keyed by HostName: most members are read-only, Notes, MonitoringGroup and
 * AutoBalance are writable, and AssignMonitoringGroup is declared through the Method attribute as
 * a callable method rather than a property.
 */
using System;

namespace Cyleno.EMS.ClientAPI
{
    [DataContractClass("RALVOVEL_Target")]
    public interface TargetDataContract : IContract
    {
        [Id("HostName")]
        string HostName { get; }

        [Property("Available")]
        bool Available { get; }

        [Property("Notes")]
        string Notes { get; set; }

        [Property("MonitoringGroup")]
        string MonitoringGroup { get; set; }

        [Property("Metric")]
        bool Metric { get; }

        [Property("Platform")]
        string Platform { get; }

        [Property("AutoBalance")]
        bool AutoBalance { get; set; }

        [Property("User")]
        string User { get; }

        [Property("Password")]
        string Password { get; }

        [Property("Port")]
        int Port { get; }

        [Property("ProxyServer")]
        string ProxyServer { get; }

        [Property("ProxyUser")]
        string ProxyUser { get; }

        [Property("ProxyPassword")]
        string ProxyPassword { get; }

        [Property("ProxyPort")]
        int ProxyPort { get; }

        /// <summary>
        /// The only member here that takes an argument; it carries the Method attribute instead of
        /// Property.
        /// </summary>
        [Method]
        void AssignMonitoringGroup(String monGroupName);
    }
}
