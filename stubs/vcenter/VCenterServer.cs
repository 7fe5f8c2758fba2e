// SOAP-over-HTTP front of the vCenter stand-in (see Program.cs). Each request is read with the
// VimApi types themselves (an XmlSerializer over the parameters of the VimService method of the same
// name), dispatched by operation name to the handler below, and answered, or refused with the
// vim25 fault (detail element "<Name>Fault", xsi:type the fault type), the same way.
// To answer another operation: add its method to VimService and its handler to the table.
namespace Stubs.VCenter
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Text;
    using System.Threading;
    using System.Xml;
    using System.Xml.Serialization;
    using VimApi60;

    public sealed class VimException : Exception
    {
        public readonly MethodFault Fault;

        public VimException(MethodFault fault, string message) : base(message)
        {
            Fault = fault;
        }
    }

    public sealed partial class VCenterServer
    {
        const string Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        const string Cookie = "vmware_soap_session";

        sealed class Call
        {
            public object[] Args;
            public string Session;
            public HttpListenerResponse Response;
        }

        readonly Inventory inv;
        readonly HttpListener listener = new HttpListener();
        readonly Dictionary<string, Func<Call, object>> operations;
        readonly Dictionary<string, XmlSerializer> serializers = new Dictionary<string, XmlSerializer>();
        readonly HashSet<string> sessions = new HashSet<string>();
        readonly Dictionary<string, VimApi50.Extension> extensions = new Dictionary<string, VimApi50.Extension>();
        int tasks;

        public VCenterServer(Inventory inventory)
        {
            inv = inventory;
            // Only the operations in this table are answered, where a real vCenter serves the
            // whole vim25 API; any other operation gets a fault with no detail element. The
            // ServiceContent fills in only the root folder, the about info and six managers.
            // UnregisterExtension passes over an unknown key, where a real server raises NotFound.
            operations = new Dictionary<string, Func<Call, object>>
            {
                { "RetrieveServiceContent", c => new ServiceContent
                    {
                        rootFolder = inv.Root.Ref, about = inv.About,
                        propertyCollector = new ManagedObjectReference { type = "PropertyCollector", Value = "propertyCollector" },
                        sessionManager = new ManagedObjectReference { type = "SessionManager", Value = "SessionManager" },
                        extensionManager = new ManagedObjectReference { type = "ExtensionManager", Value = "ExtensionManager" },
                        perfManager = inv.Ref("PerformanceManager"), eventManager = inv.Ref("EventManager"), customFieldsManager = inv.Ref("CustomFieldsManager"),
                    } },
                { "Login", Login },
                { "Logout", c => { sessions.Remove(c.Session); return null; } },
                { "RetrieveProperties", c => RetrieveProperties((PropertyFilterSpec[])c.Args[1]) },
                { "AcquireCimServicesTicket", c => Ticket(Get(c.Args[0])) },
                { "SearchDatastoreSubFolders_Task", c => SearchDatastoreSubFolders(Get(c.Args[0]), (string)c.Args[1], (HostDatastoreBrowserSearchSpec)c.Args[2]) },
                { "FindExtension", c => extensions.TryGetValue((string)c.Args[1], out var e) ? e : null },
                { "RegisterExtension", c => { var e = (VimApi50.Extension)c.Args[1]; extensions[e.key] = e; return null; } },
                { "UnregisterExtension", c => { extensions.Remove((string)c.Args[1]); return null; } },
            };
            AddCollectorOperations();
        }

        public string Url { get; private set; }
        Action close;

        // With https, over TLS with the stand-in's certificate (Https.cs).
        public void Start(int port, bool https = false)
        {
            var scheme = https ? Https.Install(port) : "http";
            // Every request that reaches the port, whatever name it is addressed to.
            listener.Prefixes.Add(scheme + "://+:" + port + "/");
            listener.Start();
            Url = scheme + "://127.0.0.1:" + port + "/sdk";
            close = Serve(listener, Handle);
        }

        public void Stop()
        {
            close();
            Https.Remove(Url);
        }

        static MethodInfo Operation(string name)
        {
            return typeof(VimService).GetMethod(name) ?? typeof(VimApi50.VimService).GetMethod(name);
        }

        // Request or response body of an operation, as its VimService method declares it.
        XmlSerializer Serializer(MethodInfo method, bool response)
        {
            var key = method.Name + (response ? "Response" : "");
            lock (serializers)
            {
                XmlSerializer serializer;
                if (serializers.TryGetValue(key, out serializer))
                    return serializer;
                var importer = new XmlReflectionImporter(Inventory.Vim);
                importer.IncludeTypes(method.DeclaringType);
                var members = response
                    ? (method.ReturnType == typeof(void) ? new XmlReflectionMember[0] : new[] { new XmlReflectionMember { MemberName = "returnval", MemberType = method.ReturnType, XmlAttributes = new XmlAttributes(method.ReturnTypeCustomAttributes) } })
                    : method.GetParameters().Select(p => new XmlReflectionMember { MemberName = p.Name, MemberType = p.ParameterType, XmlAttributes = new XmlAttributes(p) }).ToArray();
                var mapping = importer.ImportMembersMapping(key, Inventory.Vim, members, true);
                return serializers[key] = XmlSerializer.FromMappings(new XmlMapping[] { mapping })[0];
            }
        }

        void Handle(HttpListenerContext context)
        {
            MethodInfo method = null;
            object result = null;
            Exception error = null;
            try
            {
                var request = new XmlDocument();
                request.Load(context.Request.InputStream);
                var body = request.GetElementsByTagName("Body", Soap).OfType<XmlElement>().First().ChildNodes.OfType<XmlElement>().First();
                method = Operation(body.LocalName);
                Func<Call, object> handler;
                if (method == null || !operations.TryGetValue(body.LocalName, out handler))
                    throw new NotSupportedException("Operation " + body.LocalName + " is not supported by this server.");
                var cookie = context.Request.Cookies[Cookie];
                var call = new Call { Args = (object[])Serializer(method, false).Deserialize(new XmlNodeReader(body)), Session = cookie == null ? null : cookie.Value.Trim('"'), Response = context.Response };
                lock (inv)
                {
                    // Sessions stay valid until Logout, while a real vCenter also ends them after
                    // a period of inactivity.
                    if (body.LocalName != "RetrieveServiceContent" && body.LocalName != "Login" && !sessions.Contains(call.Session ?? ""))
                        throw new VimException(new NotAuthenticated(), "The session is not authenticated.");
                    result = handler(call);
                }
            }
            catch (Exception e)
            {
                error = e;
            }
            var response = context.Response;
            response.ContentType = "text/xml; charset=utf-8";
            response.StatusCode = error == null ? 200 : 500;
            using (var writer = XmlWriter.Create(response.OutputStream, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
            {
                writer.WriteStartElement("soapenv", "Envelope", Soap);
                writer.WriteStartElement("soapenv", "Body", Soap);
                if (error == null)
                    Serializer(method, true).Serialize(writer, method.ReturnType == typeof(void) ? new object[0] : new[] { result });
                else
                {
                    writer.WriteStartElement("soapenv", "Fault", Soap);
                    writer.WriteElementString("faultcode", "ServerFaultCode");
                    writer.WriteElementString("faultstring", error.Message);
                    var fault = error is VimException ? ((VimException)error).Fault : null;
                    if (fault != null)
                    {
                        writer.WriteStartElement("detail");
                        new XmlSerializer(typeof(MethodFault), new XmlRootAttribute(fault.GetType().Name + "Fault") { Namespace = Inventory.Vim }).Serialize(writer, fault);
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
            response.Close();
        }

        ManagedObject Get(object reference)
        {
            var mor = (ManagedObjectReference)reference;
            var mo = inv.Find(mor);
            if (mo == null)
                throw new VimException(new ManagedObjectNotFound { obj = mor }, "The object has already been deleted or has not been completely created");
            return mo;
        }

        /// <summary>
        /// The locale argument is ignored and the UserSession returned is empty, where a real
        /// vCenter fills in its key, user name and login time.
        /// </summary>
        object Login(Call call)
        {
            if ((string)call.Args[1] != inv.User || (string)call.Args[2] != inv.Password)
                throw new VimException(new InvalidLogin(), "Cannot complete login due to an incorrect user name or password.");
            var session = Guid.NewGuid().ToString();
            sessions.Add(session);
            call.Response.Headers.Add("Set-Cookie", Cookie + "=\"" + session + "\"; Path=/; HttpOnly");
            return new UserSession();
        }

        // The objects that each filter's object specs select, directly or through traversal specs
        // (a selection spec names a traversal spec of the same filter), with the requested
        // properties of those whose type a property spec names.
        ObjectContent[] RetrieveProperties(PropertyFilterSpec[] specSet)
        {
            var result = new List<ObjectContent>();
            foreach (var spec in specSet ?? new PropertyFilterSpec[0])
            {
                var named = new Dictionary<string, TraversalSpec>();
                var objectSet = spec.objectSet ?? new ObjectSpec[0];
                foreach (var os in objectSet)
                    Collect(os.selectSet, named);
                var found = new List<ManagedObject>();
                var visited = new HashSet<string>();
                foreach (var os in objectSet)
                {
                    var start = Get(os.obj);
                    if (!os.skip && !found.Contains(start))
                        found.Add(start);
                    Traverse(start, os.selectSet, named, found, visited);
                }
                foreach (var mo in found)
                {
                    var props = (spec.propSet ?? new PropertySpec[0]).Where(p => Inventory.IsA(mo.Type, p.type)).ToList();
                    if (props.Count == 0)
                        continue;
                    var paths = props.Any(p => p.allSpecified && p.all) ? mo.Paths : props.SelectMany(p => p.pathSet ?? new string[0]).Distinct();
                    var values = paths.Select(p => new DynamicProperty { name = p, val = mo.Get(p) }).Where(p => p.val != null).ToArray();
                    result.Add(new ObjectContent { obj = mo.Ref, propSet = values.Length == 0 ? null : values });
                }
            }
            return result.ToArray();
        }

        static void Collect(SelectionSpec[] selectSet, Dictionary<string, TraversalSpec> named)
        {
            foreach (var ts in (selectSet ?? new SelectionSpec[0]).OfType<TraversalSpec>())
                if (ts.name == null || !named.ContainsKey(ts.name))
                {
                    if (ts.name != null)
                        named[ts.name] = ts;
                    Collect(ts.selectSet, named);
                }
        }

        void Traverse(ManagedObject mo, SelectionSpec[] selectSet, Dictionary<string, TraversalSpec> named, List<ManagedObject> found, HashSet<string> visited)
        {
            foreach (var selection in selectSet ?? new SelectionSpec[0])
            {
                var ts = selection as TraversalSpec;
                if (ts == null && (selection.name == null || !named.TryGetValue(selection.name, out ts)))
                    continue;
                if (!Inventory.IsA(mo.Type, ts.type) || !visited.Add(mo.Id + "/" + RuntimeHelpers.GetHashCode(ts)))
                    continue;
                var value = mo.Get(ts.path);
                var targets = value as ManagedObjectReference[] ?? (value is ManagedObjectReference ? new[] { (ManagedObjectReference)value } : new ManagedObjectReference[0]);
                foreach (var next in targets.Select(inv.Find).Where(n => n != null))
                {
                    if (!ts.skip && !found.Contains(next))
                        found.Add(next);
                    Traverse(next, ts.selectSet, named, found, visited);
                }
            }
        }

        // Lists the folder "[datastore] path" and its subfolders, from the files of the browser's
        // datastore, into a new Task object whose "info" holds the finished search.
        ManagedObjectReference SearchDatastoreSubFolders(ManagedObject browser, string datastorePath, HostDatastoreBrowserSearchSpec spec)
        {
            // Of the search spec, only matchPattern (matched case-sensitively) and
            // details.fileSize take effect. Its query list, searchCaseInsensitive,
            // sortFoldersFirst and the other details are ignored, where a real server honors them.
            var close = datastorePath.IndexOf(']');
            var dsName = datastorePath.Substring(1, close - 1);
            var folder = datastorePath.Substring(close + 1).Trim().Trim('/');
            var value = browser.Get("datastore");
            var ds = (value as ManagedObjectReference[] ?? new ManagedObjectReference[0]).Select(inv.Find).FirstOrDefault(d => d != null && d.Name == dsName);
            if (ds == null)
                throw new VimException(new ManagedObjectNotFound(), "Datastore '" + dsName + "' not found.");
            Func<string, string> dir = p => p.Contains('/') ? p.Substring(0, p.LastIndexOf('/')) : "";
            var files = ds.Files.Keys.Where(p => folder == "" || p.StartsWith(folder + "/")).ToList();
            var folders = new SortedSet<string>(StringComparer.Ordinal) { folder };
            foreach (var f in files)
                for (var d = dir(f); d.Length > folder.Length; d = dir(d))
                    folders.Add(d);
            var patterns = (spec == null ? null : spec.matchPattern) ?? new[] { "*" };
            var details = spec == null ? null : spec.details;
            var results = folders.Select(d => new HostDatastoreBrowserSearchResults
            {
                folderPath = "[" + dsName + "] " + (d == "" ? "" : d + "/"),
                file = folders.Where(s => s != d && dir(s) == d).Select(s => (FileInfo)new FolderFileInfo { path = s.Substring(s.LastIndexOf('/') + 1) })
                    .Concat(files.Where(f => dir(f) == d).Select(f => f.Substring(f.LastIndexOf('/') + 1))
                        .Where(n => patterns.Any(p => Wildcard(n, p)))
                        .Select(n => new FileInfo { path = n, fileSize = ds.Files[d == "" ? n : d + "/" + n], fileSizeSpecified = details != null && details.fileSize }))
                    .ToArray(),
            }).ToArray();
            // The task is stored already finished with state success, where a real server returns
            // a task that runs on and must be polled or waited for.
            var task = new ManagedObject { Type = "Task", Id = "task-" + (++tasks) };
            task.Props["info"] = new TaskInfo { state = TaskInfoState.success, result = results };
            inv.Objects.Add(task.Id, task);
            return task.Ref;
        }

        static bool Wildcard(string name, string pattern)
        {
            return System.Text.RegularExpressions.Regex.IsMatch(name, "^" + System.Text.RegularExpressions.Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$");
        }
    }
}
