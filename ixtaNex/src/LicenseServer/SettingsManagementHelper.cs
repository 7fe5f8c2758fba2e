/*
 * Writes the configuration received from the server into registry keys. Host, cluster and object
 * entries live under Config/VIServers, as host, host/cluster and host/cluster/object paths. For
 * each of these, update is the same write as create, and delete removes the key. Global collector
 * settings go to Collector/GlobalSettings, and data-filter flags go to
 * Collector/HostCollect/Collections. Passwords are stored only after Crypto.EncryptData.
 */
using ixtaNex.LicenseServer;
using ixtaNex.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using LandaRia;

namespace ixtaNex.LicenseServer
{
    public static class SettingsManagementHelper
    {
        /// <summary>
        /// Every value is written unconditionally, so a repeated call overwrites the host's entry;
        /// UpdateHost relies on this.
        /// </summary>
        public static void CreateHost(MonitoringHost host, string[] licensedHosts)
        {
            RegistryAccess ra = RegistryAccess.getInstance();
            string targetPath = "Config/VIServers" + "/" + host.Hostname;
            NTrace.post(4, "SMH", "CreateHost targetPath: " + targetPath);
            ra.setInt(targetPath, "Metrics", host.Metrics ? 1 : 0);
            ra.setInt(targetPath, "Events", host.Events ? 1 : 0);
            ra.setInt(targetPath, "Datastores", host.Datastores ? 1 : 0);
            ra.setString(targetPath, "HostType", host.ApiVersion);
            ra.setString(targetPath, "Port", host.ConnectionSpec.Port.ToString());
            ra.setString(targetPath, "Username", host.ConnectionSpec.Username);
            ra.setString(targetPath, "Password", Crypto.EncryptData(host.ConnectionSpec.Password));
            ra.setString(targetPath, "DatastoreCollector", host.DatastoreCollector);

            // Each licensed host is followed by a semicolon, so {a, b} is stored as "a;b;", while
            // a null or empty array stores an empty string.
            string hosts = "";
            for (int i = 0; licensedHosts != null && i < licensedHosts.Length; i++)
            {
                hosts = hosts + licensedHosts[i] + ";";
            }
            ra.setString(targetPath, "LicensedHosts", hosts);

            // Proxy values are written only for a ProxifiedConnSpec. Otherwise stored proxy values
            // are removed, so a host that no longer uses a proxy loses them.
            if (host.ConnectionSpec is ProxifiedConnSpec)
            {
                string proxyHost = ((ProxifiedConnSpec)host.ConnectionSpec).ProxyHost;
                int proxyPort = ((ProxifiedConnSpec)host.ConnectionSpec).ProxyPort;
                string proxyUser = ((ProxifiedConnSpec)host.ConnectionSpec).ProxyUser;
                string proxyPwd = ((ProxifiedConnSpec)host.ConnectionSpec).ProxyPassword;

                ra.setString(targetPath, "ProxyHost", proxyHost);
                ra.setString(targetPath, "ProxyPort", proxyPort.ToString());
                ra.setString(targetPath, "ProxyUsername", proxyUser);
                ra.setString(targetPath, "ProxyPassword", Crypto.EncryptData(proxyPwd));
            }
            else // remove proxy settings
            {
                ra.removeValue(targetPath, "ProxyHost");
                ra.removeValue(targetPath, "ProxyPort");
                ra.removeValue(targetPath, "ProxyUsername");
                ra.removeValue(targetPath, "ProxyPassword");
            }

        }

        public static void UpdateHost(MonitoringHost host, string[] licensedHosts)
        {
            CreateHost(host, licensedHosts);
        }

        /// <summary>
        /// Removes the host key built by the same path rule as CreateHost.
        /// </summary>
        public static void DeleteHost(string hostName)
        {
            RegistryAccess ra = RegistryAccess.getInstance();

            string targetPath = "Config/VIServers" + "/" + hostName;

            RegistryAccess.getInstance().removeKey(targetPath);
        }

        public static void CreateEsxObject(MonitoringHost host, EsxObject esxObject, string Cluster)
        {
            RegistryAccess ra = RegistryAccess.getInstance();
            string cluster = Cluster;
            // The object key nests under the host and the given cluster name, and its last part is
            // the object's HostName.
            string targetPath = "Config/VIServers" + "/" + host.Hostname + "/" + cluster + "/" + esxObject.HostName;
            NTrace.post(4, "SMH", "CreateEsxObject targetPath: " + targetPath);
            ra.setInt(targetPath, "Collection", esxObject.Monitoring ? 1 : 0);

            if (esxObject.Monitoring)
                ra.setInt(targetPath, "Collection", 1);

            // FileSystem is a single flag on the host key: 1 when this object has SSH credentials
            // and 0 when it has none. With several objects under one host, the last one written
            // decides the flag.
            if (esxObject.SshConnectionSpec != null)
            {
                ra.setString(targetPath, "SSH_Username", esxObject.SshConnectionSpec.Username);
                ra.setString(targetPath, "Port", esxObject.SshConnectionSpec.Port.ToString());

                ra.setString(targetPath, "SSH_Password", Crypto.EncryptData(esxObject.SshConnectionSpec.Password));

                string targetPathHost = "Config/VIServers" + "/" + host.Hostname;
                ra.setInt(targetPathHost, "FileSystem", 1);

            }
            else
            {

                ra.removeValue(targetPath, "SSH_Username");
                ra.removeValue(targetPath, "Port");
                ra.removeValue(targetPath, "SSH_Password");
                string targetPathHost = "Config/VIServers" + "/" + host.Hostname;
                ra.setInt(targetPathHost, "FileSystem", 0);
            }


        }

        public static void CreateEsxObject(MonitoringHost host, ClusterObject clusterObject, bool isCluster)
        {
            RegistryAccess ra = RegistryAccess.getInstance();
            // This is the same host/cluster key under which EsxObject entries of that cluster are
            // stored.
            string targetPath = "Config/VIServers" + "/" + host.Hostname + "/" + clusterObject.ClusterName;
            NTrace.post(4, "SMH", "CreateClusterObject targetPath: " + targetPath);
            ra.setInt(targetPath, "Collection", clusterObject.Monitoring ? 1 : 0);
            // IsCluster records whether the job Id marked the object as a cluster (1) or not (0).
            ra.setInt(targetPath, "IsCluster", clusterObject.isCluster ? 1 : 0);
            if (clusterObject.Monitoring)
                ra.setInt(targetPath, "Collection", 1);
        }

        public static void UpdateEsxObject(MonitoringHost host, EsxObject esxObject, string clusterName)
        {
            CreateEsxObject(host, esxObject, clusterName);
        }
        public static void UpdateEsxObject(MonitoringHost host, ClusterObject clusterObject)
        {
            CreateEsxObject(host, clusterObject, clusterObject.isCluster);
        }

        public static void DeleteEsxObject(string hostName, string clusterName, string esxHostName)
        {
            RegistryAccess ra = RegistryAccess.getInstance();

            string targetPath = "Config/VIServers" + "/" + hostName + "/" + clusterName + "/" + esxHostName;
            ra.removeKey(targetPath);
        }

        /// <summary>
        /// Removes the cluster key, which is the parent path of the object keys written under it.
        /// </summary>
        public static void DeleteEsxObject(string hostName, string clusterName)
        {
            RegistryAccess ra = RegistryAccess.getInstance();

            string targetPath = "Config/VIServers" + "/" + hostName + "/" + clusterName;
            ra.removeKey(targetPath);
        }

        #region Global Settings

        /// <summary>
        /// A setting is written only when it has no entry in LsCommon.CollectorOptions or its text
        /// differs from that entry's value. A setting equal to that value has its registry value
        /// removed instead. For example, an entry of 60 with a received 120 writes 120, while a
        /// received 60 removes the value.
        /// </summary>
        internal static void SetGlobalSettings(CollectorSetting[] Options)
        {
            LsCommon.CollectorOptions options = new LsCommon.CollectorOptions();
            Dictionary<string, LsCommon.CollectorOption> configOptions = new Dictionary<string, LsCommon.CollectorOption>();
            foreach (LsCommon.CollectorOption option in options)
                configOptions.Add(option.Name.ToString(), option);

            RegistryAccess ra = RegistryAccess.getInstance();
            // Null Options writes and removes nothing.
            foreach (CollectorSetting setting in (Options == null ? Enumerable.Empty<CollectorSetting>() : Options))
            {
                LsCommon.CollectorOption configOption = configOptions.ContainsKey(setting.Name) ? configOptions[setting.Name] : null;
                if (configOption == null || string.Compare(configOption.Value, setting.Value.ToString()) != 0)
                {
                    // Boolean and int settings are parsed from their text. Text that does not
                    // parse throws and leaves the remaining settings unprocessed.
                    if (setting.Type.Equals(typeof(Boolean)))
                        ra.setBoolean("Collector/GlobalSettings", setting.Name, Boolean.Parse(setting.Value.ToString()));
                    else if (setting.Type.Equals(typeof(int)))
                        ra.setInt("Collector/GlobalSettings", setting.Name.ToString(), int.Parse(setting.Value.ToString()));
                    else
                        ra.setString("Collector/GlobalSettings", setting.Name.ToString(), setting.Value.ToString());
                }
                else
                {
                    ra.removeValue("Collector/GlobalSettings", setting.Name.ToString());
                }
            }
        }
        #endregion

        #region Monitoring Filter

        public static void SetDataFilters(DataFilter dataFilter)
        {
            RegistryAccess ra = RegistryAccess.getInstance();
            DataFilter def = DataFilter.getDefaultValues();

            // Every public property of the received filter is written, so dataFilter must not be
            // null and each property value is unboxed with an int cast.
            PropertyInfo[] pi = dataFilter.GetType().GetProperties();
            foreach (PropertyInfo p in pi)
            {
                object o = p.GetValue(def, null);
                object o1 = p.GetValue(dataFilter, null);
                string s = p.Name;

                // Some property names are shortened to registry value names, so
                // VirtualMachineStats is stored as VMStats and HostCluster as Cluster. Any other
                // property keeps its own name.
                if (string.Compare(s, "HostCluster") == 0)
                    s = "Cluster";
                else if (string.Compare(s, "HostStatus") == 0)
                    s = "HostStats";
                else if (string.Compare(s, "HostStatus") == 0)
                    s = "HostStats";
                else if (string.Compare(s, "VirtualMachineProperties") == 0)
                    s = "VMProperties";
                else if (string.Compare(s, "VirtualMachineStats") == 0)
                    s = "VMStats";
                else if (string.Compare(s, "VirtualMachineDiskProperties") == 0)
                    s = "VMDiskProperties";
                else if (string.Compare(s, "VirtualMachineDiskStats") == 0)
                    s = "VMDiskStats";
                else if (string.Compare(s, "VirtualMachineNetStats") == 0)
                    s = "VMNetStats";

                ra.setInt("Collector/HostCollect/Collections", s, (int)o1);
            }
        }
        #endregion

    }

}
