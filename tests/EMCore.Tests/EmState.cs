/*
 * Builds the fixtures the core tests share: a one-time load of the XML configuration from the
 * Config folder under the test binaries, a fresh database file in the temp folder, a data context
 * opened over such a file, a working state restored from it, and a sample vCenter target.
 * NewDbFile calls LoadConfig first, so every test that starts from a database file has the
 * configuration loaded. NewTarget does not load it. Each NewDbFile call makes a file of its own,
 * so tests never share stored state through it.
 */
using System;
using System.IO;
using Cyleno.EMS.Core;
using Cyleno.EMS.Core.Config;
using Cyleno.EMS.Core.Data.Model;
using Cyleno.EMS.Core.Data.Repository;

namespace EMCore.Tests
{
    /// <summary>
    /// A working state over a new database file, made the way the enterprise manager starts.
    /// </summary>
    internal static class EmState
    {
        /// <summary>
        /// Guards the flag below so that concurrent callers load the configuration at most once. If
        /// Load throws, the flag stays false and the next call tries again.
        /// </summary>
        private static readonly object ConfigLock = new object();
        private static bool s_configLoaded;

        public static void LoadConfig()
        {
            lock (ConfigLock)
            {
                if (!s_configLoaded)
                    VemConfig.Instance.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", "vem.config.xml"));
                s_configLoaded = true;
            }
        }

        public static string NewDbFile()
        {
            LoadConfig();
            // A GUID in "N" format, 32 hex digits without dashes, keeps each file name unique
            // across tests.
            string file = Path.Combine(Path.GetTempPath(), "emstate-" + Guid.NewGuid().ToString("N") + ".db.xml");
            // The file is seeded with the default context content so that Open has a database to
            // load.
            File.WriteAllText(file, DataSetContext.GetDefaulContextContent());
            return file;
        }

        public static DataSetContext Open(string file)
        {
            var context = new DataSetContext();
            // The context must know its file before Load reads it.
            context.Configure().File(new DbFile(file));
            context.Load();
            return context;
        }

        public static WorkingState Restore(string file)
        {
            var state = new WorkingState(Open(file));
            // The state is restored from the loaded context before it is returned, so callers see
            // what the file holds.
            state.Restore(null);
            return state;
        }

        /// <summary>
        /// A vCenter with one cluster of two hosts and a datastore container.
        /// </summary>
        public static Target NewTarget(string host)
        {
            // The tree built here is cluster domain-c7 holding host-9 (3 VMs, 2 CPU packages) and
            // host-10 (1 VM), plus a datastore container. Tests look these elements up by these
            // IDs.
            var target = new Target(VirtualizationPlatform.vCenter,
                new ConnectionSettings(host, 443, null, Credential.Create("administrator", "s3cret!")));
            var container = target.Topology.Container;
            var cluster = container.CreateCluster("domain-c7", "Cluster A");
            cluster.Attributes.Add("MORType", "ClusterComputeResource");
            cluster.Attributes.Add("ResourcePools", 2);
            var host1 = cluster.CreateHost("host-9", "esx1.lab");
            host1.Attributes.Add("VMsCount", 3);
            host1.Attributes.Add("VMsList", new[] { "vm-1", "vm-2", "vm-3" });
            host1.Attributes.Add("NumCpuPackages", 2);
            var host2 = cluster.CreateHost("host-10", "esx2.lab");
            host2.Attributes.Add("VMsCount", 1);
            var datastores = container.CreateDatastoreContainer();
            datastores.Attributes.Add("DatastoreCount", 4);
            return target;
        }
    }
}
