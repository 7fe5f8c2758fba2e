/*
 * Exercises the client library's contract layer in-process. Filter expressions are parsed and
 * evaluated against server-shaped objects, and result sets and management data are sent through
 * BinaryFormatter as across remoting. Generated contract proxies read and write those objects or
 * forward method calls to a session. The tests also cover fault and composite-result
 * serialization, file sharing over TCP and the registry dump. The three Server classes mark each
 * property with the contract field it backs, and the tests read them back through ManagementData,
 * proxies and records. RoundTrip plays the part of the boundary wherever a value must survive
 * serialization.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Runtime.Serialization.Formatters.Binary;
using Cyleno.EMS.ClientAPI;
using Microsoft.Win32;
using Xunit;

namespace ClientApi.Tests
{
    [DataContractProvider(typeof(CollectorDataContract))]
    public class ServerCollector
    {
        /// <summary>
        /// Bound to the contract field Id, so the filter Id='g1' and the ManagementKey of a row
        /// both come from this value, while the proxy still exposes it as Guid.
        /// </summary>
        [DataContractPropertyBinding("Id")] public string Guid { get; set; }
        [DataContractPropertyBinding("Name")] public string Name { get; set; }
        [DataContractPropertyBinding("Version")] public string Version { get; set; }
        [DataContractPropertyBinding("InstallDir")] public string InstallDir { get; set; }
        [DataContractPropertyBinding("Available")] public bool Available { get; set; }
        [DataContractPropertyBinding("MonitoringGroup")] public string MonitoringGroup { get; set; }
    }

    /// <summary>Shaped as the EM's own provider object: the contract is an abstract class.</summary>
    [DataContractProvider(typeof(ManagerDataContract))]
    public class ServerManager : ManagerDataContract, IContract
    {
        /// <summary>
        /// Version has only a protected setter, so it is set here; the manager test expects a proxy
        /// to read this 6.1.
        /// </summary>
        public ServerManager() { Version = "6.1"; }
        /// <summary>
        /// A fixed Id, which ManagementData takes as the object's ManagementKey.
        /// </summary>
        [DataContractPropertyBinding("Id")] public override string Id { get { return "VEM"; } }
        [DataContractPropertyBinding("Version")] public override string Version { get; protected set; }
    }

    [DataContractProvider(typeof(TargetDataContract))]
    public class ServerTarget
    {
        [DataContractPropertyBinding("HostName")] public string HostName { get; set; }
        [DataContractPropertyBinding("Port")] public int Port { get; set; }
    }

    /// <summary>Records the calls a proxy sends to the client session.</summary>
    public sealed class SessionRecorder : RealProxy
    {
        public readonly List<IMethodCallMessage> Calls = new List<IMethodCallMessage>();
        /// <summary>
        /// The transparent proxy built from this implements IClientSession, so it can be passed
        /// wherever a session is expected.
        /// </summary>
        public SessionRecorder() : base(typeof(IClientSession)) { }
        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage)msg;
            Calls.Add(call);
            // Every call is answered with a null return value and no out arguments, so the
            // recorder only observes calls and never fails them.
            return new ReturnMessage(null, null, 0, null, call);
        }
    }

    public class ClientApiTests
    {
        /// <summary>
        /// The second name holds a quote and a backslash to exercise literal encoding, and its
        /// other values give the comparison filters a second row they can tell apart.
        /// </summary>
        private static readonly ServerCollector[] Collectors =
        {
            new ServerCollector { Guid = "g1", Name = "C1", Version = "1.0", Available = true, MonitoringGroup = "mg" },
            new ServerCollector { Guid = "g2", Name = "it's \\ odd", Version = "2.0", Available = false, MonitoringGroup = "other" },
        };

        /// <summary>
        /// Serializes the value to memory with BinaryFormatter and reads it back, so T and
        /// everything it holds must be serializable.
        /// </summary>
        private static T RoundTrip<T>(T value)
        {
            var formatter = new BinaryFormatter();
            using (var stream = new MemoryStream())
            {
                formatter.Serialize(stream, value);
                stream.Position = 0;
                return (T)formatter.Deserialize(stream);
            }
        }

        /// <summary>
        /// Parses the filter once, then evaluates it for each collector by pointing one reused
        /// GenericRecord at it. The Guids come back in array order, so any expected list has g1
        /// before g2.
        /// </summary>
        private static string[] Select(string filter)
        {
            var executor = new ExpressionExcecutor(new ExpressionParser(filter).Parse());
            var record = new GenericRecord<CollectorDataContract>();
            return Collectors.Where(c => { record.ManagedObject = c; return executor.Evaluate(record); }).Select(c => c.Guid).ToArray();
        }

        [Fact]
        public void FiltersParseAndEvaluateAgainstServerObjects()
        {
            Assert.Equal(new[] { "g1" }, Select("Id='g1'"));
            // The row's name is C1, so this match expects text comparison to ignore case; AND is
            // accepted in upper case just as and is in lower case below.
            Assert.Equal(new[] { "g1" }, Select("Name = 'c1' AND Available = true"));
            // Encode escapes the quote and the backslash so that the literal, once parsed, equals
            // the stored name exactly.
            Assert.Equal(new[] { "g2" }, Select("Name='" + StringLiteralEncoder.Encode("it's \\ odd") + "'"));
            // g1 passes on MonitoringGroup. g2 fails that test but passes the bracket, being
            // unavailable with Version 2.0, which the expected result needs compared as at least
            // the number 2.
            Assert.Equal(new[] { "g1", "g2" }, Select("MonitoringGroup='mg' or (Available=false and Version >= 2)"));
            // g1 fails on Version 1.0; g2 passes, and its InstallDir was never assigned, which a
            // comparison with null must match.
            Assert.Equal(new[] { "g2" }, Select("Version <> '1.0' and InstallDir = null"));
            Assert.Empty(Select("Id='g1' and Id='g2'"));
        }

        [Theory]
        [InlineData("Name='unterminated")]
        [InlineData("Name=")]
        [InlineData("(Name='a'")]
        [InlineData("Name='a' Id='b'")]
        public void MalformedFilterFailsWithParserError(string filter)
        {
            // The four cases are an unterminated literal, a comparison with no right side, an
            // unclosed bracket, and two comparisons with no joining operator. Each must fail at
            // Parse rather than at evaluation.
            Assert.Throws<FormatException>(() => new ExpressionParser(filter).Parse());
        }

        [Fact]
        public void ResultSetPacksAndUnpacksContractAcrossSerialization()
        {
            // Each collector is wrapped in ManagementData and passed as its ManagementClass base.
            // The contract type is given so the set records what it carries.
            var packed = ResultSet.PackManagedData(typeof(CollectorDataContract),
                Collectors.Select(c => (ManagementClass)new ManagementData<CollectorDataContract>(c)).ToList());
            ResultSet received = RoundTrip(packed);

            Assert.Equal(2, received.Size);
            IList<ManagementData<CollectorDataContract>> rows = ResultSet.UnPackManagedData<CollectorDataContract>(received);
            // These proxies only read properties, so no session is supplied.
            var proxies = rows.Select(r => ContractProxyBuilder.MakeAssembly().CreateProxy<CollectorDataContract>(r, null)).ToArray();
            Assert.Equal(new[] { "g1", "g2" }, proxies.Select(p => p.Guid));
            Assert.Equal("it's \\ odd", proxies[1].Name);
            Assert.False(proxies[1].Available);
            // Unpacking the same set as another contract yields no rows rather than an error.
            Assert.Empty(ResultSet.UnPackManagedData<TargetDataContract>(received));

            // A row sent back to the server is keyed again by its Id.
            Assert.Equal("g2", RoundTrip(rows[1]).ManagementKey);
        }

        [Fact]
        public void ManagementClassMapsServerObjectAndProxyReadsAndWritesIt()
        {
            IProxyFactory factory = ContractProxyBuilder.MakeAssembly();

            var managerData = new ManagementData<ManagerDataContract>(new ServerManager());
            var manager = factory.CreateProxy<ManagerDataContract>(managerData, null);
            Assert.Equal("VEM", managerData.ManagementKey);
            Assert.Equal("6.1", manager.Version);
            Assert.Equal("VEM", manager.Id);
            // The converter hands back the very ManagementData instance the proxy was built over.
            Assert.Same(managerData, ClApiConverter.ContractInst2ManagementClass(manager));

            var collectorData = new ManagementData<CollectorDataContract>(Collectors[0]);
            // The non-generic CreateProxy returns object, hence the cast.
            var collector = (CollectorDataContract)factory.CreateProxy(typeof(CollectorDataContract), collectorData, null);
            collector.MonitoringGroup = "moved";
            // A proxy setter writes into the ManagementData under the binding name.
            Assert.Equal("moved", collectorData.Get<string>("MonitoringGroup"));
        }

        [Fact]
        public void ContractMethodGoesToTheSessionThatCarriesIt()
        {
            var data = new ManagementData<TargetDataContract>(new ServerTarget { HostName = "esx1", Port = 443 });
            var recorder = new SessionRecorder();
            // The wrapper takes the proxy as its inner contract, and the recorder's transparent
            // proxy serves as the session that carries it.
            var target = new TargetContractWrapper(null, ContractProxyBuilder.MakeAssembly()
                .CreateProxy<TargetDataContract>(data, (IClientSession)recorder.GetTransparentProxy()));

            // Port is answered from the data without a session call, since the single recorded
            // call below is the method call alone.
            Assert.Equal(443, target.Port);
            target.AssignMonitoringGroup("mg2");
            IMethodCallMessage call = recorder.Calls.Single();
            // A contract method is sent as one InvokeInstanceMethod call carrying the data, the
            // method name and a dictionary of its arguments keyed by parameter name.
            Assert.Equal("InvokeInstanceMethod", call.MethodName);
            Assert.Same(data, call.GetArg(0));
            Assert.Equal("AssignMonitoringGroup", call.GetArg(1));
            Assert.Equal("mg2", ((Dictionary<string, object>)call.GetArg(2))["monGroupName"]);

            var detached = ContractProxyBuilder.MakeAssembly().CreateProxy<TargetDataContract>(data, null);
            // With a null session, a contract method cannot be forwarded and the proxy throws.
            Assert.Throws<NotSupportedException>(() => detached.AssignMonitoringGroup("mg2"));
        }

        [Fact]
        public void FaultsAndCompositeResultsCrossTheRemotingBoundary()
        {
            // The test expects this method name and code to come back after serialization as the
            // ConnectionTestTargetCountExceed reason, with the message kept.
            var fault = RoundTrip(new ClApiException<MethodFault>(new MethodFault("CreateTestConnectionJob", 1000), "too many"));
            Assert.Equal(MethodFaultReasonCode.ConnectionTestTargetCountExceed, fault.Args.FaultReasonCode);
            Assert.Equal("too many", fault.Message);

            var result = new CompositeObject("MethodReturn");
            // Entries are keyed by slash-separated paths, and each typed getter must read back the
            // kind stored: a string, an int and a string array.
            result.AddStringEntry("__ReturnValue/0/TargetName", "vc1");
            result.AddIntEntry("__ReturnValue/0/Jobs/Count", 2);
            result.AddArrayEntry("__ReturnValue/0/Jobs/0/FullName", new[] { "vc1", "cluster" });
            result = RoundTrip(result);
            Assert.Equal("vc1", result.Get<string>("__ReturnValue/0/TargetName"));
            Assert.Equal(2, result.Get<int>("__ReturnValue/0/Jobs/Count"));
            Assert.Equal(new[] { "vc1", "cluster" }, result.Get<string[]>("__ReturnValue/0/Jobs/0/FullName"));
        }

        [Fact]
        public void SharedFileIsDownloadedOnceOverTcp()
        {
            string root = Path.Combine(Path.GetTempPath(), "clapi-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            string source = Path.Combine(root, "logs.zip");
            byte[] content = Enumerable.Range(0, 100000).Select(i => (byte)(i % 251)).ToArray();
            File.WriteAllBytes(source, content);

            // The downloader is given only the descriptor, so all it needs to reach the share
            // travels in it.
            FileDescriptor shared = new FileSharingService(Path.Combine(root, "share")).ShareFile(source, new SharedFileOptions(1), true);
            var downloader = new FileDownloader(shared);
            int lastPercent = 0;
            // The last progress value must be 100 once SaveTo returns, so completion is reported
            // before then.
            downloader.DownloadProgress += (s, e) => lastPercent = e.CompletePercent;
            downloader.SaveTo(Path.Combine(root, "."));

            Assert.Equal(content, File.ReadAllBytes(Path.Combine(root, "logs.zip")));
            Assert.Equal(100, lastPercent);
            // Once downloaded, the copy kept under share must be gone.
            Assert.False(File.Exists(Path.Combine(root, "share", "logs.zip")));
            Directory.Delete(root, true);
        }

        [Fact]
        public void RegistryDumpWritesKeysAndSkipsPasswords()
        {
            const string path = @"Software\CylenoClientApiTests";
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(path + @"\Target"))
            {
                key.SetValue("Host", "esx1");
                key.SetValue("Password", "secret");
                key.SetValue("Port", 443);
            }
            var dump = new MemoryStream();
            new RegistryDump().Write(dump, @"HKCU\" + path);
            string text = System.Text.Encoding.UTF8.GetString(dump.ToArray());
            // The key is deleted before the asserts, so a failed assertion leaves nothing behind
            // in the user's registry.
            Registry.CurrentUser.DeleteSubKeyTree(path);

            // The dump must list the subkey path, matched in any case, and each value as 'Name' =
            // 'value', with the Password value left out.
            Assert.Contains(@"CylenoClientApiTests\Target", text, StringComparison.OrdinalIgnoreCase);
            Assert.Contains("'Host' = 'esx1'", text);
            Assert.Contains("'Port' = '443'", text);
            Assert.DoesNotContain("secret", text);
        }
    }
}
