/*
 * Checks that findNextName, given VMs named web-1 to web-10, proposes web-11 for the base name
 * web.
 */
using System.Collections.Generic;
using System.Linq;
using ixtaNex;
using Xunit;

namespace Collector.Tests
{
    public class DeployVmTests
    {
        // The VMs deployed from a template so far: web-1 to web-10.
        [Fact]
        public void TheNewVmNameFollowsTheHighestNumberDeployed()
        {
            // Enumerable.Range(1, 10) yields 1 through 10, so the highest name is web-10.
            List<TopologyNode> vms = Enumerable.Range(1, 10)
                .Select(n => new TopologyNode("vm-" + n, TopologyNode.NodeTypeEnum.VirtualMachine, "web-" + n)).ToList();

            Assert.Equal("web-11", ixtaNex.CmdServer.CmdServer.getInstance().findNextName("web", vms));
        }
    }
}
