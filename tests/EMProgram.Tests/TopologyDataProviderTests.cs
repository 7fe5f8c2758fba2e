using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cyleno.EMS.ClientAPI;
using Cyleno.EMS.ClientApi;
using Cyleno.EMS.Core.Data.Model;
using EMCore.Tests;
using LandaRia;
using Xunit;

namespace EMProgram.Tests
{
    /// <summary>
    /// A host's SSH account as a client sets it through the client API and the host's collector
    /// gets it in its job.
    /// </summary>
    [Collection(nameof(EmProgram))]
    public class TopologyDataProviderTests
    {
        private readonly EmProgram m_em;

        public TopologyDataProviderTests(EmProgram em)
        {
            m_em = em;
        }

        private static KeyValuePair<string, object> Arg(string name, object value)
        {
            return new KeyValuePair<string, object>(name, value);
        }

        [Fact]
        public void AnSshUserSetWithoutPasswordKeepsThePasswordTheCollectorLogsOnWith()
        {
            var state = m_em.Host.State;
            var ls = Discovering.getByUri(m_em.LicenseServerUri);
            string guid = Guid.NewGuid().ToString(), vc = "vc-" + Guid.NewGuid().ToString("N") + ".lab";
            state.DistributeLicense(m_em.Host.Licence.ActualLicense);
            ls.register("Collector", "col-" + guid, "8.0.0", Path.GetTempPath(), guid);
            var target = EmState.NewTarget(vc);
            using (state.ReadWriteLock.AcquireWriteLock(60000))
            {
                var group = new MonitoringGroup("Ssh " + guid);
                state.MonitoringGroups.Add(group);
                state.Save();
                state.Collectors.GetCollector(guid).MonitoringGroup = group;
                target.MonitoringGroup = group;
                state.Targets.Add(target);
                foreach (var el in target.Topology.GetTopologyElements(false))
                    el.MonitoringGroup = group;
                state.Balance(target.Topology.GetAllTopologyElements().Where(el => el.GetDataType() == DataType.Host));
                state.Save();
            }

            using (var session = m_em.Host.Connect())
            {
                var connector = session.GetConnector<TopologyElementDataContract>();
                var host = new TopologyElementWrapper(session, connector.Enumerate("TargetId='" + vc + "' and ElementId='host-9'").Single()).DataInstance;
                var setSsh = connector.ProviderInstanceMethods().Single(m => m.Name == "SetHostSshSettings");
                setSsh.Invoke(host, Arg("user", "root"), Arg("password", "ssh-s3cret"), Arg("port", 22));
                setSsh.Invoke(host, Arg("user", "admin"), Arg("password", null), Arg("port", 22));
            }

            var job = ls.pollByGUID(guid).OfType<Job>().Single(j => j.MOR == "domain-c7");
            var ssh = job.MonitoringHosts.Objects.Single(o => o.Ref == "host-9").SshConnectionSpec;
            Assert.Equal(new[] { "admin", "ssh-s3cret" }, new[] { ssh.Username, ssh.Password });
        }
    }
}
