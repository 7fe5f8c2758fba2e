using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using Cyleno.EMS.Core;
using Cyleno.EMS.Core.Data.Model;
using Cyleno.EMS.Core.EventLogProcessing;
using Newtonsoft.Json.Linq;
using Xunit;

namespace WebConsole.Tests
{
    /// <summary>
    /// The web console through its site (nginx, fastcgi-mono-server4, the 005 site) as the browser
    /// calls it, logged in through WinLogin.aspx, against the EM's client API of ConsoleSite.
    /// </summary>
    public class WebConsoleTests : IClassFixture<ConsoleSite>
    {
        /// <summary>
        /// One ConsoleSite is shared by every test in this class, so targets, collectors and groups
        /// added here accumulate across tests.
        /// </summary>
        private readonly ConsoleSite m_site;

        public WebConsoleTests(ConsoleSite site)
        {
            m_site = site;
        }

        /// <summary>
        /// A vCenter target of the EM in the default group, as the EM adds one, found reachable by
        /// the EM's last check, with one cluster of two hosts (2 and 1 sockets), none monitored.
        /// </summary>
        private Target AddTarget(string host)
        {
            // The target connects on port 443 with fixed credentials. The later tests find it by
            // the host name passed in.
            var target = new Target(VirtualizationPlatform.vCenter, new ConnectionSettings(host, 443, null, Credential.Create("administrator", "s3cret!")));
            var cluster = target.Topology.Container.CreateCluster("domain-c7", "Cluster A");
            cluster.Attributes.Add("MORType", "ClusterComputeResource");
            // The two hosts carry 2 and 1 CPU packages. The servers data therefore reports
            // hostCount 2 and socketCount 2 + 1 = 3.
            cluster.CreateHost("host-9", "esx1." + host).Attributes.Add("NumCpuPackages", 2);
            cluster.CreateHost("host-10", "esx2." + host).Attributes.Add("NumCpuPackages", 1);
            var datastores = target.Topology.Container.CreateDatastoreContainer();
            // The chained assignment puts the target, the cluster and the datastore container in
            // the default group at once. NewJobCheckLeavesTheClusterInItsGroup relies on the
            // target starting there.
            target.MonitoringGroup = cluster.MonitoringGroup = datastores.MonitoringGroup = m_site.Em.State.MonitoringGroups.DefaultMonitoringGroup;
            // The target is marked available, so the status test expects no new unreachable
            // connection and the data test expects available true.
            target.SetAvailable();
            // The target is registered only after its topology is complete, so the console never
            // sees it half built.
            m_site.Em.State.Targets.Add(target);
            return target;
        }

        private Collector AddCollector(string guid)
        {
            // The collector joins the default group. In the status test it adds one to
            // collectors.total and one to collectors.inactive.
            var collector = new Collector("collector-" + guid, guid, true, "8.0.0.0", "/opt/collector") { MonitoringGroup = m_site.Em.State.MonitoringGroups.DefaultMonitoringGroup };
            m_site.Em.State.Collectors.Add(collector);
            return collector;
        }

        private static JObject Wizard(int port, string password)
        {
            // The wizard always points at 127.0.0.1. Only the port and the password vary between
            // calls.
            var connection = new JObject { { "server", "127.0.0.1" }, { "port", port }, { "userName", "administrator@vsphere.local" }, { "password", password } };
            // Setting edit to false makes the payload describe a new connection rather than a
            // change to an existing one.
            return new JObject { { "edit", false }, { "connection", connection } };
        }

        [Fact]
        public void CurrentStatusCountsTheConnectionsHostsAndCollectors()
        {
            HttpClient client = m_site.LoggedIn();
            // A snapshot is taken first because earlier tests may already have added targets and
            // collectors, so only the differences are checked.
            JToken before = ConsoleSite.Result(client, "GetCurrentStatus");

            AddTarget("vc-status.lab");
            AddCollector("guid-status");
            JToken after = ConsoleSite.Result(client, "GetCurrentStatus");

            // Each path is read from both snapshots and the difference returned. For example,
            // connections.total going from 3 to 4 gives 1.
            Func<string, int> added = path => (int)after.SelectToken(path) - (int)before.SelectToken(path);
            // The expected differences are 1 target, 2 hosts that are both unmonitored and none
            // unreachable, and 1 collector counted as inactive and not unreachable.
            Assert.Equal(new[] { 1, 0, 2, 2, 0, 1, 1, 0 }, new[] { "connections.total", "connections.unreachable", "hosts.total",
                "hosts.unmonitored", "hosts.unreachable", "collectors.total", "collectors.inactive", "collectors.unreachable" }.Select(added));
            // The licence figures are absolute values, not differences.
            Assert.Equal(8, (int)after["license"]["total"]);
            Assert.False((bool)after["license"]["expired"]);
        }

        [Fact]
        public void ServersDataListsATargetWithItsHostsInTheTree()
        {
            HttpClient client = m_site.LoggedIn();
            AddTarget("vc-data.lab");

            JToken data = ConsoleSite.Result(client, "GetServersData");

            // Single fails if the name is missing or listed twice.
            JToken server = data["servers"].Single(s => (string)s["name"] == "vc-data.lab");
            Assert.Equal(new object[] { true, 2, 3 }, new object[] { (bool)server["available"], (int)server["hostCount"], (int)server["socketCount"] });
            // The target's node comes from the added tree changes in this first read of the
            // servers data, and its id is the bare host name.
            JToken node = data["treeChanges"]["added"].Single(a => (string)a["node"]["id"] == "vc-data.lab")["node"];
            JToken cluster = node["children"].Single();
            Assert.Equal("vc-data.lab\u0001domain-c7", (string)cluster["id"]);
            Assert.Equal(new[] { "esx1.vc-data.lab", "esx2.vc-data.lab" }, cluster["children"].Select(h => (string)h["text"]));
            // Both hosts are unchecked because AddTarget monitors none of them.
            Assert.All(cluster["children"], h => Assert.False((bool)h["checked"]));
        }

        /// <summary>A host renamed since the tree was sent: its data carries the change once.</summary>
        [Fact]
        public void HostDataCarriesTheHostsChangeSinceTheTreeWasSent()
        {
            HttpClient client = m_site.LoggedIn();
            Target target = AddTarget("vc-tree.lab");
            // This first read sends the tree, so the session's view of it is recorded before the
            // rename.
            ConsoleSite.Result(client, "GetServersData");
            ((Host)target.Topology.TopoElementsTable["host-9"]).Name = "esx9.vc-tree.lab";
            string id = "vc-tree.lab\u0001host-9";

            JToken changes = ConsoleSite.Result(client, "GetHostData", id)["treeChanges"];

            // The rename comes back as the old node id removed and a node with the new text added.
            Assert.Equal(new[] { id }, changes["removed"].Select(r => (string)r));
            Assert.Equal("esx9.vc-tree.lab", (string)changes["added"].Single()["node"]["text"]);
            // A second read reports no removals, so each change is delivered only once.
            Assert.Empty(ConsoleSite.Result(client, "GetHostData", id)["treeChanges"]["removed"]);
        }

        /// <summary>The add-connection wizard: discovery on the vCenter stand-in, then the target saved with its jobs.</summary>
        [Fact]
        public void WizardChecksTheConnectionAndSavesTheTarget()
        {
            HttpClient client = m_site.LoggedIn();

            // A wrong password yields a message naming the server and port.
            string refused = (string)ConsoleSite.Result(client, "CheckConnection", Wizard(m_site.VCenterPort, "wrong"));
            Assert.StartsWith("Cannot connect to \"127.0.0.1 on port " + m_site.VCenterPort + "\".", refused);

            // An empty string is the answer for a connection that succeeded.
            Assert.Equal("", (string)ConsoleSite.Result(client, "CheckConnection", Wizard(m_site.VCenterPort, "vmware")));
            AddTarget("vc-wizard.lab");
            ConsoleSite.Result(client, "CreateFailoverGroup", "Wizard Group");
            // The collector is placed straight into the group just created, which is found by
            // name.
            m_site.Em.State.Collectors.Add(new Collector("collector-wizard", "guid-wizard", true, "8.0.0.0", "/opt/collector") { MonitoringGroup = m_site.Em.State.MonitoringGroups.Single(g => g.Name == "Wizard Group") });
            JObject data = Wizard(m_site.VCenterPort, "vmware");
            // This topology read follows the successful check and lists the discovered jobs.
            JToken page = ConsoleSite.Result(client, "GetTopology");
            // The page refreshed lists its jobs once; a group whose collector is live is offered though no target uses it yet.
            Assert.Equal(page["jobs"].Count(), ConsoleSite.Result(client, "GetTopology")["jobs"].Count());
            Assert.Contains(page["monGroups"], g => (string)g["name"] == "Wizard Group");
            // The jobs offered by the page are sent back unchanged as the wizard's selection.
            data["jobs"] = page["jobs"];
            Assert.Contains(data["jobs"], j => (string)j["id"] == "127.0.0.1\u0001domain-c20" && (bool)j["isNew"] && (int)j["sockets"] == 4);
            data["notes"] = "lab vCenter";
            ConsoleSite.Result(client, "SaveTarget", data);

            // Single fails if any other test has left a target with host 127.0.0.1.
            Target target = m_site.Em.State.Targets.Single(t => t.ConnectionSettings.Host == "127.0.0.1");
            Assert.Equal("lab vCenter", target.Notes);
            // Host ids are sorted so the assertion does not depend on the order of topology
            // elements.
            Assert.Equal(new[] { "host-25", "host-26" }, target.Topology.GetAllTopologyElements().OfType<Host>().Select(h => h.ID).OrderBy(id => id));
            // Checking the same connection again is now refused because the target exists.
            Assert.Equal("Server has been already added", (string)ConsoleSite.Result(client, "CheckConnection", Wizard(m_site.VCenterPort, "vmware")));
        }

        /// <summary>
        /// The console (another process) tests a connection through an EM job and closes the job
        /// once it answered: the call returns (a Close that waits for a reply hangs it until nginx
        /// gives up, after 60 s) and the EM's job is closed (its working folder goes).
        /// </summary>
        [Fact]
        public void ConnectionTestAnswersAndClosesTheEmsJob()
        {
            HttpClient client = m_site.LoggedIn();
            Target target = AddTarget("localhost");
            // The relative path resolves against the test process's current directory.
            string jobData = Path.GetFullPath("JobData");
            // The existing job folders are recorded so the folder created by this test can be
            // found by difference.
            string[] before = Directory.Exists(jobData) ? Directory.GetDirectories(jobData) : new string[0];

            ConsoleSite.Result(client, "StartTestConnections", "localhost");
            // Exactly one new folder must appear for the started test.
            string job = Directory.GetDirectories(jobData).Except(before).Single();
            JToken result;
            // The single result is polled every 200 ms until it reports complete.
            while (!(bool)(result = ConsoleSite.Result(client, "GetTestConnections").Single())["complete"])
                Thread.Sleep(200);

            // Nothing answers on localhost:443: the EM's job found the target unreachable.
            Assert.Equal(new object[] { "localhost", false, false }, new object[] { (string)result["server"], (bool)result["success"], target.Available });
            // The test waits up to 100 × 100 ms, or 10 s, for the job's folder to be deleted.
            for (int i = 0; i < 100 && Directory.Exists(job); i++)
                Thread.Sleep(100);
            Assert.False(Directory.Exists(job));
        }

        /// <summary>The console's collectors view reads the manager's settings, the heartbeat timeout among them.</summary>
        [Fact]
        public void CollectorsStateAnswersTheManagersSettings()
        {
            JToken state = ConsoleSite.Result(m_site.LoggedIn(), "GetCollectorsState");

            // The heartbeat timeout is checked as 180.
            Assert.Equal(180, (int)state["collectorHeartbeatTimeout"]);
            Assert.False((bool)state["splitClusters"]);
        }

        /// <summary>Checking a target's new-job placeholder saves the target; its cluster stays in its own group.</summary>
        [Fact]
        public void NewJobCheckLeavesTheClusterInItsGroup()
        {
            HttpClient client = m_site.LoggedIn();
            Target target = AddTarget("vc-newjob.lab");
            ConsoleSite.Result(client, "CreateFailoverGroup", "Lab Group");
            // The cluster is addressed by its tree id and an item type.
            var cluster = new JObject { { "id", "vc-newjob.lab\u0001domain-c7" }, { "itemType", "Cluster" } };
            // The cluster moves out of the default group before the placeholder is checked.
            ConsoleSite.Result(client, "MoveToMonGroup", new JObject { { "items", new JArray(cluster) }, { "targetId", "Lab Group" } });

            // The placeholder's id is the target's host joined with "NewJob".
            ConsoleSite.Result(client, "ChangeNewJobChecked", new JObject { { "id", "vc-newjob.lab\u0001NewJob" }, { "checked", true } });

            Assert.True(target.AutoBalance);
            // The target itself stays in the default group, and only AutoBalance changes.
            Assert.Equal("Default Monitoring Group", target.MonitoringGroup.Name);
            Assert.Equal("Lab Group", target.Topology.TopoElementsTable["domain-c7"].MonitoringGroup.Name);
        }

        [Fact]
        public void FailoverGroupIsCreatedRenamedAndRemoved()
        {
            HttpClient client = m_site.LoggedIn();

            ConsoleSite.Result(client, "CreateFailoverGroup", "Group A");
            // The rename answers with the selected node's data and the tree changes.
            JToken renamed = ConsoleSite.Result(client, "RenameFailoverGroup", new JObject { { "name", "Group A" }, { "newName", "Group B" } });

            Assert.Equal("Group B", (string)renamed["selectedNodeData"]["name"]);
            // The renamed group appears as an added node that can be removed.
            Assert.Contains(renamed["nodes"]["added"], a => (string)a["node"]["id"] == "Group B" && (bool)a["node"]["canRemove"]);
            Assert.Contains("Group B", ConsoleSite.Result(client, "GetOtherMonGroups", "Default Monitoring Group").Select(g => (string)g));
            // The old name is gone from the manager state, not just relabelled in the tree.
            Assert.DoesNotContain(m_site.Em.State.MonitoringGroups, g => g.Name == "Group A");

            ConsoleSite.Result(client, "RemoveMonGroup", "Group B");
            Assert.DoesNotContain(m_site.Em.State.MonitoringGroups, g => g.Name == "Group B");
        }

        /// <summary>A collector's own settings override the inherited ones; a value that does not convert saves nothing.</summary>
        [Fact]
        public void CollectorSettingsAreOverriddenAtTheCollectorsLevel()
        {
            HttpClient client = m_site.LoggedIn();
            AddCollector("guid-settings");
            // Reads take the id under "collectorID", while saves take it under "id".
            var id = new JObject { { "collectorID", "guid-settings" } };
            // The settings are read first in this session. The next test shows that a save without
            // a read fails.
            JToken inherited = ConsoleSite.Result(client, "GetCollectorSettings", id);
            Assert.False((bool)inherited["overriden"]);
            Assert.Equal("900", (string)inherited["settings"].Single(s => (string)s["name"] == "CollectionInterval")["parentValue"]);

            // This builds a save request that overrides two settings. Both values are sent as
            // strings.
            Func<string, string, JObject> change = (interval, sensors) => new JObject { { "id", "guid-settings" }, { "overriden", true }, { "settings", new JArray(
                new JObject { { "name", "CollectionInterval" }, { "value", interval } }, new JObject { { "name", "HardwareSensors" }, { "value", sensors } }) } };
            // Call is used rather than Result so that the error member can be inspected. "soon"
            // cannot be converted to an interval.
            JObject failed = ConsoleSite.Call(client, "SetCollectorSettings", change("soon", "True"));
            // A successful save answers whether a restart is required.
            bool restartRequired = (bool)ConsoleSite.Result(client, "SetCollectorSettings", change("300", "True"));

            Assert.Equal("FormatException", (string)failed["error"]["name"]);
            Assert.True(restartRequired);
            JToken own = ConsoleSite.Result(client, "GetCollectorSettings", id);
            Assert.True((bool)own["overriden"]);
            JToken interval2 = own["settings"].Single(s => (string)s["name"] == "CollectionInterval");
            // The collector's own value is 300, while the inherited parent value stays 900.
            Assert.Equal(new[] { "300", "900" }, new[] { (string)interval2["value"], (string)interval2["parentValue"] });
            Assert.Equal("True", (string)own["settings"].Single(s => (string)s["name"] == "HardwareSensors")["value"]);
        }

        /// <summary>Saving settings that the session never read fails, and the console still answers the next login and call.</summary>
        [Fact]
        public void CollectorSettingsSavedUnreadFailAndTheConsoleGoesOn()
        {
            HttpClient client = m_site.LoggedIn();
            AddCollector("guid-unread");

            // This session never read the collector's settings before saving.
            JObject failed = ConsoleSite.Call(client, "SetCollectorSettings", new JObject { { "id", "guid-unread" }, { "overriden", true }, { "settings", new JArray() } });
            // A fresh login is used for the read, which shows the console still serves a new
            // session after the failure.
            JToken read = ConsoleSite.Result(m_site.LoggedIn(), "GetCollectorSettings", new JObject { { "collectorID", "guid-unread" } });

            Assert.NotNull(failed["error"]);
            // The failed save left the collector on its inherited settings.
            Assert.False((bool)read["overriden"]);
        }

        [Fact]
        public void EventsAreReadFromTheActivityLogByType()
        {
            HttpClient client = m_site.LoggedIn();
            // The lower bound is one minute back, in local time with no zone.
            string from = DateTime.Now.AddMinutes(-1).ToString("yyyy-MM-ddTHH:mm:ss");
            Log.LicenseExceeded(7, 3, 9).Send();

            // A type whose flag is false is excluded. Here error and information are excluded, so
            // only warnings remain.
            JToken warnings = ConsoleSite.Result(client, "GetEvents", new JObject { { "error", false }, { "information", false }, { "from", from }, { "sort", "time" } });
            // This query excludes warnings and leaves the other types.
            JToken others = ConsoleSite.Result(client, "GetEvents", new JObject { { "warning", false }, { "from", from } });

            JToken warning = warnings["data"].Single(e => (string)e["message"] == "7, 3, 9");
            Assert.Equal("Warning", (string)warning["type"]);
            // totalCount equals the rows returned, so all matching events fit in one answer.
            Assert.Equal(warnings["data"].Count(), (int)warnings["totalCount"]);
            Assert.DoesNotContain(others["data"], e => (string)e["message"] == "7, 3, 9");
        }

        /// <summary>The licence engine refuses every licence: the upload answers its message and the licence stays.</summary>
        [Fact]
        public void UploadedLicenceIsRefusedByTheLicenceCheck()
        {
            HttpClient client = m_site.LoggedIn();
            var upload = new MultipartFormDataContent();
            // Four arbitrary bytes are sent under a .lic file name.
            upload.Add(new ByteArrayContent(new byte[] { 1, 2, 3, 4 }), "file", "new.lic");
            var text = new MultipartFormDataContent();
            // A .txt file name is expected to be rejected as not a licence file.
            text.Add(new ByteArrayContent(new byte[] { 1 }), "file", "new.txt");

            // Upload.aspx answers plain text, not JSON-RPC, so the body is compared as a literal
            // string.
            string refused = client.PostAsync("Upload.aspx", upload).Result.Content.ReadAsStringAsync().Result;
            string wrongFile = client.PostAsync("Upload.aspx", text).Result.Content.ReadAsStringAsync().Result;

            Assert.Equal("{failure:true, error: \"Failed to update license: The selected file contains invalid license data. Try again choosing a different file.\"}", refused);
            Assert.Equal("{failure:true, error: \"Failed to update license: The provided file is not a valid license file.\"}", wrongFile);
            // The licence in force still names the same company after both refusals.
            Assert.Equal("Test Company", (string)ConsoleSite.Result(client, "GetLicense")["company"]);
        }

        /// <summary>The vSphere Client reads the plug-in configuration: format 4.0 from API version 4, else 1.0.</summary>
        [Fact]
        public void PluginPageAnswersThePluginConfiguration()
        {
            // NewClient has no login, and the plugin page is read without one.
            HttpClient client = m_site.NewClient();

            // Version 5.1 selects the 4.0 configuration format, while 2.5u2 selects 1.0.0.
            string v4 = client.GetStringAsync("Plugin.aspx?key=k1&version=5.1").Result;
            string v1 = client.GetStringAsync("Plugin.aspx?key=k1&version=2.5u2").Result;

            Assert.StartsWith("<scriptConfiguration version='4.0'>", v4);
            Assert.Contains("<url>" + m_site.Url.TrimEnd('/') + "</url>", v4);
            Assert.Contains("<icon>" + m_site.Url + "Images/favicon.ico</icon>", v4);
            Assert.StartsWith("<scriptConfiguration version='1.0.0'>", v1);
            // Without a version the page answers an empty body.
            Assert.Equal("", client.GetStringAsync("Plugin.aspx?key=k1").Result);
        }

        /// <summary>The icon that the plug-in configuration names is served by the site.</summary>
        [Fact]
        public void PluginIconIsServed()
        {
            HttpClient client = m_site.NewClient();
            string configuration = client.GetStringAsync("Plugin.aspx?key=k1&version=5.1").Result;

            // The icon URL is taken from the configuration, so the test checks the exact address
            // that the page advertises.
            byte[] icon = client.GetByteArrayAsync(Regex.Match(configuration, "<icon>(.*)</icon>").Groups[1].Value).Result;

            // The bytes 0, 0, 1, 0 are the start of the ICO file header: a reserved zero word
            // followed by type 1.
            Assert.Equal(new byte[] { 0, 0, 1, 0 }, icon.Take(4));
        }

        /// <summary>
        /// Without a logged-in identity every operation ends the session; a logon through
        /// CheckLoginData (advapi32, absent here) fails and leaves none.
        /// </summary>
        [Fact]
        public void OperationsWithoutALoginAnswerSessionEnd()
        {
            HttpClient client = m_site.NewClient();

            // A failed logon answers a non-empty message instead of throwing.
            string logon = (string)ConsoleSite.Result(client, "CheckLoginData", new JObject { { "username", "LAB\\admin" }, { "password", "secret" } });
            // With no session established, even GetState ends with a session error.
            JObject reply = ConsoleSite.Call(client, "GetState");

            Assert.NotEqual("", logon);
            Assert.Equal("SessionEndException", (string)reply["error"]["name"]);
            Assert.Equal("Client session has expired.", (string)reply["error"]["message"]);
        }

        [Fact]
        public void LoginKeepsTheWindowsIdentityForTheState()
        {
            JToken state = ConsoleSite.Result(m_site.LoggedIn(), "GetState");

            // The session runs as the user who runs the tests.
            Assert.Equal(Environment.UserName, (string)state["userName"]);
            Assert.Equal(new[] { true, true, true }, new[] { "isVMwareSupport", "isHypervSupport", "isMpEnterprisePlus" }.Select(f => (bool)state[f]));
        }

        [Fact]
        public void MalformedOrUnknownCallsAnswerAJsonRpcError()
        {
            HttpClient client = m_site.LoggedIn();

            // The body lacks its closing brace, so parsing the JSON fails.
            JObject malformed = ConsoleSite.Post(client, "{\"id\": 4, \"method\": \"GetState\"");
            JObject unknown = ConsoleSite.Post(client, "{\"id\": 5, \"method\": \"NoSuchMethod\", \"params\": []}");

            Assert.Equal("JsonReaderException", (string)malformed["error"]["name"]);
            // The error reply carries no result member.
            Assert.Null(malformed["result"]);
            // The request id is echoed even for an unknown method.
            Assert.Equal(5, (int)unknown["id"]);
            Assert.Equal("MissingMethodException", (string)unknown["error"]["name"]);
        }

        [Fact]
        public void GetAnswersTheProxyOnlyForTheProxyQuery()
        {
            HttpClient client = m_site.NewClient();

            // A GET with no query is refused.
            HttpResponseMessage get = client.GetAsync("JayrockHandler.ashx").Result;
            // A query other than the bare "proxy" is also refused.
            HttpResponseMessage other = client.GetAsync("JayrockHandler.ashx?x=proxy").Result;
            // The bare "proxy" query returns a JavaScript proxy that defines a function per
            // method.
            string proxy = client.GetStringAsync("JayrockHandler.ashx?proxy").Result;

            Assert.Equal(HttpStatusCode.MethodNotAllowed, get.StatusCode);
            Assert.Equal(HttpStatusCode.MethodNotAllowed, other.StatusCode);
            Assert.Contains("function JayrockHandler(url)", proxy);
            Assert.Contains("JayrockHandler.prototype[\"GetCurrentStatus\"]", proxy);
        }
    }
}
