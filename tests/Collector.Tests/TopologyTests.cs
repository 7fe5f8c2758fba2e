using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ixtaNex;
using ixtaNex.Collectors;
using Xunit;

namespace Collector.Tests
{
    public class TopologyTests
    {
        /// <summary>
        /// Names are sorted, so assertions do not depend on traversal order.
        /// </summary>
        static List<string> Names(Topology topo, TopologyNode.NodeTypeEnum type)
        {
            return topo.GetChildren(topo.Root, type, true).Select(n => n.Name).OrderBy(n => n).ToList();
        }

        [Fact]
        public void BuildTopologyOverTheVSphereClientHoldsTheHostsVmsAndDatastores()
        {
            using (StandIn standIn = new StandIn())
            {
                VimClient client = new VimClient();
                client.connect(standIn.Target);
                try
                {
                    Assert.Equal("VC:api6", client.typeId);
                    Assert.Equal(VcVersion.VMAPI60, client.getVersionApi());

                    Topology topo = VimUtil.buildTopology(client, true, "");

                    Assert.Equal(new[] { "esx02.lab.local", "localhost" }, Names(topo, TopologyNode.NodeTypeEnum.HostSystem));
                    Assert.Equal(new[] { "db01", "shop-app01", "web01" }, Names(topo, TopologyNode.NodeTypeEnum.VirtualMachine));
                    Assert.Equal(new[] { "vmfs01" }, Names(topo, TopologyNode.NodeTypeEnum.Datastore));
                    // Root has exactly one direct child, the vCenter target node. Its target
                    // property is the address connected to.
                    TopologyNode vcNode = topo.GetDirectChildren(topo.Root).Single();
                    Assert.Equal("127.0.0.1", vcNode.GetProperty(Topology.Property.target));

                    TopologyNode web01 = topo.GetNode("vm-31");
                    Assert.Equal("host-25", web01.GetProperty(Topology.Property.host));
                    Assert.Equal("resgroup-22", web01.GetProperty(Topology.Property.resourcePoolId));
                    Assert.Equal("poweredOn", web01.GetProperty(Topology.Property.powerState));
                    Assert.Equal("resgroup-v40", topo.GetNode("vm-41").GetProperty(Topology.Property.vAppId));
                    // Properties are strings, so maintenance mode reads "True" rather than a bool.
                    Assert.Equal("True", topo.GetNode("host-26").GetProperty(Topology.Property.maintenanceModeEnabled));
                    Assert.Equal(new[] { "vm-31", "vm-41" }, topo.GetVmFromHost("host-25").Select(n => n.Id).OrderBy(n => n));
                }
                finally
                {
                    client.disconnect();
                }
            }
        }

        // Root > vCenter > folder > two VMs on two hosts of a cluster, built as VimUtil builds it.
        static Topology Sample()
        {
            Hashtable tuples = new Hashtable();
            // Each tuple keys a node by id and names its parent's id. Root's parent is null.
            Action<string, string, TopologyNode.NodeTypeEnum, string> add = (parent, id, type, name) => tuples[id] = new TopologyTuple(parent, new TopologyNode(id, type, name));
            add(null, "VMware_Root", TopologyNode.NodeTypeEnum.Root, "VMware Infrastructure");
            add("VMware_Root", "vc", TopologyNode.NodeTypeEnum.Target, "vCenter vc1");
            add("vc", "cluster", TopologyNode.NodeTypeEnum.ClusterComputeResource, "Cluster01");
            add("cluster", "host-1", TopologyNode.NodeTypeEnum.HostSystem, "esx01");
            add("cluster", "host-2", TopologyNode.NodeTypeEnum.HostSystem, "esx02");
            add("vc", "folder", TopologyNode.NodeTypeEnum.Folder, "vm");
            add("folder", "vm-1", TopologyNode.NodeTypeEnum.VirtualMachine, "web01");
            add("folder", "vm-2", TopologyNode.NodeTypeEnum.VirtualMachine, "db01");
            Topology topo = new Topology();
            // Ids are added leaves first and out of order. AddRecursively takes the missing
            // ancestors from the tuples, so the cluster, folder, vc and root also end up in the
            // topology.
            foreach (string id in new[] { "vm-2", "vm-1", "host-2", "host-1" })
            {
                topo.AddRecursively(id, tuples);
            }
            // Host properties drive the per-host change reports checked below.
            topo.GetNode("vm-1").SetProperty(Topology.Property.host, "host-1");
            topo.GetNode("vm-2").SetProperty(Topology.Property.host, "host-2");
            topo.GetNode("vm-1").SetProperty(Topology.Property.powerState, "poweredOn");
            return topo;
        }

        [Fact]
        public void SavedTopologyLoadsBackAndReportsAddedAndRemovedVms()
        {
            Topology original = Sample();
            string file = Path.Combine(Path.GetTempPath(), "topology-" + Guid.NewGuid().ToString("N") + ".xml");
            try
            {
                original.Save(file);
                Topology loaded = new Topology();
                loaded.Load(file);

                // Id, type, name and parent are compared in enumeration order, so Load must keep
                // Save's order.
                Assert.Equal(original.Select(n => n.Id + "/" + n.Type + "/" + n.Name + "/" + (n.Parent == null ? "" : n.Parent.Id)),
                             loaded.Select(n => n.Id + "/" + n.Type + "/" + n.Name + "/" + (n.Parent == null ? "" : n.Parent.Id)));
                Assert.Equal("poweredOn", loaded.GetNode("vm-1").GetProperty(Topology.Property.powerState));
                // Identical topologies report no changes.
                Assert.Empty(loaded.CompareAndNotify(original));

                loaded.DeleteNode("vm-2");
                TopologyNode added = new TopologyNode("vm-3", TopologyNode.NodeTypeEnum.VirtualMachine, "app01");
                added.SetProperty(Topology.Property.host, "host-1");
                loaded.AddChild(loaded.GetNode("folder"), added);
                Assert.Null(loaded.GetNode("vm-2"));

                // Removing vm-2 (on esx02) and adding vm-3 on host-1 (esx01) each report SV103 for
                // the host whose VMs changed.
                List<string[]> changes = loaded.CompareAndNotify(original);
                Assert.Equal(new[] { "SV103 esx01", "SV103 esx02" }, changes.Select(c => c[0] + " " + c[1]).OrderBy(c => c));
                // Comparing against null reports a single change, "SV100 new".
                Assert.Equal("SV100 new", string.Join(" ", loaded.CompareAndNotify(null).Single()));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void PropertyChangesAreReportedByHostAndMovesAsTopologyChanges()
        {
            Topology before = Sample();
            // Changes to the clone show up in the comparison while before keeps its values.
            Topology after = before.Clone();
            after.GetNode("vm-1").SetProperty(Topology.Property.powerState, "poweredOff");
            after.GetNode("folder").Name = "vms";
            // A power-state change reports SV102 with the VM's host name. The folder rename
            // reports SV104 with an empty second field.
            Assert.Equal(new[] { "SV102 esx01", "SV104 " }, after.CompareAndNotify(before).Select(c => c[0] + " " + c[1]).OrderBy(c => c));

            // A VM moved to another host (its host property) changes the topology of both hosts.
            Topology moved = before.Clone();
            moved.GetNode("vm-2").SetProperty(Topology.Property.host, "host-1");
            Assert.Equal(new[] { "SV103 esx01", "SV103 esx02" }, moved.CompareAndNotify(before).Select(c => c[0] + " " + c[1]).OrderBy(c => c));
        }
    }
}
