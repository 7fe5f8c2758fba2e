/*
 * Wraps one vim25 SOAP session with a vCenter or ESX server and offers the calls the collectors
 * make on it. rawConnect builds a VimService with its own cookie container, reads the
 * ServiceContent from the fixed ServiceInstance object, logs in, and records the version and
 * server kind. rawDisconnect logs out and drops the service and content. The managers named in the
 * ServiceContent (property collector, perf, event, custom fields) are the targets of the later
 * calls, so the calls rely on a prior rawConnect or copy. Property reads go through one
 * PropertyFilterSpec passed to RetrieveProperties, which can walk the inventory along the
 * traversal specs built here. The task methods return the server's task MOR.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web.Services.Protocols;
using VimApi60;

namespace ixtaNex.Collectors
{
    /// <summary>
    /// A session with a vCenter or ESX server (vim25 SOAP at https://host:port/sdk). connect and
    /// disconnect share one logged-in session per server through SharedClient; rawConnect and
    /// rawDisconnect log in and out; copy takes over another client's session.
    /// </summary>
    public class VimClient
    {
        private const string TID = "VIMCL";
        /// <summary>
        /// The fixed root object of the vim API. RetrieveServiceContent, CurrentTime and
        /// ValidateMigration are called on it, and RetrieveServiceContent is called before any
        /// login.
        /// </summary>
        private static readonly ManagedObjectReference ServiceInstance = createMOR("ServiceInstance", "ServiceInstance");

        private VimService _service;
        private ServiceContent _content;
        private Target _target;
        /// <summary>
        /// Holds VMAPI20, an empty version and MinValue until a login succeeds or copy fills them
        /// in.
        /// </summary>
        private VcVersion _versionApi = VcVersion.VMAPI20;
        private string _version = "";
        private DateTime _connected = DateTime.MinValue;

        /// <summary>
        /// The server kind and API level, e.g. "VC:api6", "ESXi:api5" (as Identify names them).
        /// </summary>
        public string typeId = "unknown";

        public static string createURL(string host, string port)
        {
            return "https://" + host + ":" + port + "/sdk";
        }

        public static ManagedObjectReference createMOR(string type, string value)
        {
            return new ManagedObjectReference { type = type, Value = value };
        }

        public static bool isVC(string typeId)
        {
            return Identify.isVC(typeId);
        }

        public void connect(Target t)
        {
            connect(t, false);
        }

        /// <summary>
        /// Takes a reference on the shared session of the server. With bIgnoreExtraRefs the
        /// session of another collector is borrowed without counting (there must be one).
        /// </summary>
        public void connect(Target t, bool bIgnoreExtraRefs)
        {
            // The counting of references is done by SharedClient; this method keeps no state of
            // its own.
            SharedClient.getInstance().allocate(this, t, bIgnoreExtraRefs);
        }

        public void disconnect()
        {
            disconnect(false);
        }

        public void disconnect(bool bIgnoreExtraRefs)
        {
            // Only rawConnect and copy set _target, so a client that never got a session releases
            // nothing.
            if (_target != null)
            {
                SharedClient.getInstance().release(this, bIgnoreExtraRefs);
            }
        }

        /// <summary>
        /// Logs in to the server of the target. Certificates are not checked (servers usually have
        /// self-signed ones); the target's proxy is used when it names one.
        /// </summary>
        public void rawConnect(Target t)
        {
            _target = t;
            // This callback is process-wide on ServicePointManager, so it covers every HTTPS
            // connection of the process, not only this service.
            ServicePointManager.ServerCertificateValidationCallback = TrustAllCertificatePolicy.ValidateServerCertificate;
            VimService service = new VimService();
            service.Url = createURL(t.hostname, t.port);
            // The session cookie set by Login is kept in this container, and later calls are
            // authenticated by it; copy shares the same container.
            service.CookieContainer = new CookieContainer();
            if (!string.IsNullOrEmpty(t.proxyHostName))
            {
                // A proxy port that is not a number makes int.Parse throw FormatException before
                // any request is sent.
                WebProxy proxy = new WebProxy(t.proxyHostName, int.Parse(t.proxyPort));
                if (!string.IsNullOrEmpty(t.proxyUsername))
                {
                    proxy.Credentials = new ProxyCredentials(t.proxyUsername, t.proxyPassword);
                }
                service.Proxy = proxy;
            }
            // The service content can be read without a login, and it supplies the sessionManager
            // that Login needs.
            ServiceContent content = service.RetrieveServiceContent(ServiceInstance);
            try
            {
                service.Login(content.sessionManager, t.username, t.password, null);
            }
            catch (SoapException e)
            {
                // Only a fault whose first detail element is InvalidLoginFault becomes an
                // ArgumentException naming the user and host. Other SOAP faults are rethrown
                // unchanged.
                if (e.Detail != null && e.Detail.FirstChild != null && e.Detail.FirstChild.LocalName == "InvalidLoginFault")
                {
                    throw new ArgumentException("Login failed for " + t.username + "@" + t.hostname + ", " + e.Message, e);
                }
                throw;
            }
            // _service and _content are assigned only after a successful login, so a failed login
            // leaves them as they were; _target was already set above.
            _service = service;
            _content = content;
            _version = content.about.version ?? "";
            // VimUtil turns the server's apiVersion into the key of the switch, with "2" as the
            // fallback. For example, key "6" gives VMAPI60, while "2" or any key not listed gives
            // VMAPI20.
            string api = VimUtil.VimApiVer2Version(content.about.apiVersion, "2");
            switch (api)
            {
                case "25": _versionApi = VcVersion.VMAPI25; break;
                case "4": _versionApi = VcVersion.VMAPI40; break;
                case "5": _versionApi = VcVersion.VMAPI50; break;
                case "6": _versionApi = VcVersion.VMAPI60; break;
                case "7": _versionApi = VcVersion.VMAPI70; break;
                default: _versionApi = VcVersion.VMAPI20; break;
            }
            // An apiType of VirtualCenter gives VC. Otherwise a productLineId of embeddedEsx gives
            // ESXi, and anything else gives ESX. So a vCenter with key "6" gets typeId "VC:api6".
            string kind = content.about.apiType == "VirtualCenter" ? "VC" : (content.about.productLineId == "embeddedEsx" ? "ESXi" : "ESX");
            typeId = kind + ":api" + api;
            _connected = DateTime.Now;
            NTrace.post(3, TID, "Connected to " + service.Url + " as " + typeId + " (" + content.about.fullName + ")");
        }

        public void rawDisconnect()
        {
            if (_service == null)
            {
                return;
            }
            try
            {
                // A failed logout is only traced at level 2, and the finally still disposes the
                // service. Nulling the fields makes checkConnected throw afterwards; _target and
                // typeId are kept.
                _service.Logout(_content.sessionManager);
            }
            catch (Exception e)
            {
                NTrace.post(2, TID, "Logout failed, " + _service.Url + ", " + e.Message);
            }
            finally
            {
                _service.Dispose();
                _service = null;
                _content = null;
            }
        }

        /// <summary>
        /// Takes over the other client's session (its cookie) on a service of its own, so that
        /// aborting one client's calls leaves the other's running.
        /// </summary>
        public void copy(VimClient other)
        {
            // other must hold a live session, otherwise other._service is null and this throws
            // NullReferenceException. The CookieContainer object itself is shared, so both
            // services send the same session cookie.
            _service = new VimService { Url = other._service.Url, CookieContainer = other._service.CookieContainer, Proxy = other._service.Proxy };
            // The ServiceContent and Target are shared by reference with the other client.
            _content = other._content;
            _target = other._target;
            _versionApi = other._versionApi;
            _version = other._version;
            _connected = other._connected;
            typeId = other.typeId;
        }

        /// <summary>
        /// Cancels the calls in progress on this session.
        /// </summary>
        public void abort()
        {
            if (_service != null)
            {
                _service.Abort();
            }
        }

        public Target getTarget()
        {
            return _target;
        }

        public string getVersion()
        {
            return _version;
        }

        public VcVersion getVersionApi()
        {
            return _versionApi;
        }

        public DateTime getTimeOfConnection()
        {
            return _connected;
        }

        public ServiceContent getServiceContent()
        {
            return _content;
        }

        public VimService getService()
        {
            return _service;
        }

        public override string ToString()
        {
            return "VimClient[" + (_service == null ? "not connected" : _service.Url) + ", " + typeId + "]";
        }

        private static SelectionSpec select(string name)
        {
            return new SelectionSpec { name = name };
        }

        private static TraversalSpec traverse(string name, string type, string path, params SelectionSpec[] next)
        {
            // skipSpecified is set because the XML serializer sends a bool field only when its
            // ...Specified partner is true; allSpecified below follows the same rule. An empty
            // next list becomes a null selectSet, so the walk ends at that spec.
            return new TraversalSpec { name = name, type = type, path = path, skip = false, skipSpecified = true, selectSet = next.Length == 0 ? null : next };
        }

        /// <summary>
        /// From the root folder to every managed entity: folders, datacenters, compute resources,
        /// hosts, resource pools, vApps and virtual machines, datastores and networks.
        /// </summary>
        public SelectionSpec[] buildFullTraversal()
        {
            // Each select(name) refers by name to the traverse spec of that name in the returned
            // array, so the names must match exactly. folders, pools and poolVms are single
            // objects shared by several specs.
            SelectionSpec folders = select("visitFolders");
            SelectionSpec pools = select("rpToRp");
            SelectionSpec poolVms = select("rpToVm");
            // Example walk: visitFolders enters childEntity. A Datacenter found there follows
            // dcToHf, dcToVmf, dcToDs and dcToNet into its four folders, and each folder re-enters
            // visitFolders. A ComputeResource follows crToH to its hosts and crToRp into its root
            // pool, rpToRp recurses through nested pools, and rpToVm reaches their VMs.
            return new SelectionSpec[]
            {
                traverse("visitFolders", "Folder", "childEntity", folders, select("dcToHf"), select("dcToVmf"), select("dcToDs"), select("dcToNet"),
                    select("crToH"), select("crToRp"), select("HToVm"), poolVms),
                traverse("dcToHf", "Datacenter", "hostFolder", folders),
                traverse("dcToVmf", "Datacenter", "vmFolder", folders),
                traverse("dcToDs", "Datacenter", "datastoreFolder", folders),
                traverse("dcToNet", "Datacenter", "networkFolder", folders),
                traverse("crToH", "ComputeResource", "host"),
                traverse("crToRp", "ComputeResource", "resourcePool", pools, poolVms),
                traverse("rpToRp", "ResourcePool", "resourcePool", pools, poolVms),
                traverse("rpToVm", "ResourcePool", "vm"),
                traverse("HToVm", "HostSystem", "vm", folders),
            };
        }

        /// <summary>
        /// To the datastores: from the folders through the datacenters (and storage pods), or with
        /// fromFolders false from hosts.
        /// </summary>
        public SelectionSpec[] buildDatastoreTraversal(bool fromFolders)
        {
            if (!fromFolders)
            {
                // Only start objects of type HostSystem lead anywhere along this spec.
                return new SelectionSpec[] { traverse("hToDs", "HostSystem", "datastore") };
            }
            SelectionSpec folders = select("visitFolders");
            // A Datacenter reached through childEntity gives both its datastoreFolder, which
            // re-enters visitFolders for nested folders, and its direct datastore list.
            return new SelectionSpec[]
            {
                traverse("visitFolders", "Folder", "childEntity", folders, select("dcToDsf"), select("dcToDs")),
                traverse("dcToDsf", "Datacenter", "datastoreFolder", folders),
                traverse("dcToDs", "Datacenter", "datastore"),
            };
        }

        /// <summary>
        /// As buildDatastoreTraversal, going on from each datastore to its virtual machines.
        /// </summary>
        public SelectionSpec[] buildDatastoreTraversalWithVm(bool fromFolders)
        {
            List<SelectionSpec> specs = new List<SelectionSpec>(buildDatastoreTraversal(fromFolders));
            specs.Add(traverse("dsToVm", "Datastore", "vm"));
            // dsToVm is added to every traversal spec except dsToVm itself, the only one of type
            // Datastore, with a new select object each time. With fromFolders false, hToDs gains
            // it, so the walk goes host → datastore → VM. With fromFolders true, visitFolders,
            // dcToDsf and dcToDs all gain it.
            foreach (TraversalSpec spec in specs.OfType<TraversalSpec>().Where(s => s.type != "Datastore"))
            {
                spec.selectSet = (spec.selectSet ?? new SelectionSpec[0]).Concat(new SelectionSpec[] { select("dsToVm") }).ToArray();
            }
            return specs.ToArray();
        }

        /// <summary>
        /// The objects reached from the start objects along the selection specs (the start
        /// objects included), with the properties of propList: each row a type and its paths.
        /// </summary>
        public ObjectContent[] getContentsRecursively(ManagedObjectReference[] mors, string[][] propList, SelectionSpec[] selectSet)
        {
            // Each propList row starts with a type and the rest are paths. For example,
            // {"VirtualMachine","name","runtime.powerState"} becomes type VirtualMachine with two
            // paths. Every start object gets the same selectSet, and skip=false keeps the start
            // objects in the result.
            PropertyFilterSpec spec = new PropertyFilterSpec
            {
                propSet = propList.Select(row => new PropertySpec { type = row[0], all = false, allSpecified = true, pathSet = row.Skip(1).ToArray() }).ToArray(),
                objectSet = mors.Select(mor => new ObjectSpec { obj = mor, skip = false, skipSpecified = true, selectSet = selectSet }).ToArray(),
            };
            return retrieve(spec);
        }

        private ObjectContent[] retrieve(PropertyFilterSpec spec)
        {
            checkConnected();
            try
            {
                // Only a WebException, a transport failure, becomes ConnectionLostException; SOAP
                // faults from the server pass through unchanged.
                return _service.RetrieveProperties(_content.propertyCollector, new PropertyFilterSpec[] { spec });
            }
            catch (WebException e)
            {
                throw new ConnectionLostException(e.Message, e);
            }
        }

        private void checkConnected()
        {
            if (_service == null)
            {
                throw new ConnectionLostException("Not connected to " + (_target == null ? "a server" : _target.hostname), null);
            }
        }

        /// <summary>
        /// The properties of the objects: a table by MOR value of tables by property path. The
        /// tag names the call in the Tally timers.
        /// </summary>
        public Hashtable getObjectProperties(string tag, object[] objs, string[] props)
        {
            Hashtable result = new Hashtable();
            // A null objs and entries that are not MORs are dropped. With none left, the empty
            // table returns before any timer is started or the server is called.
            ManagedObjectReference[] mors = (objs ?? new object[0]).OfType<ManagedObjectReference>().ToArray();
            if (mors.Length == 0)
            {
                return result;
            }
            int timer = Tally.startTimer(tag);
            try
            {
                PropertyFilterSpec spec = new PropertyFilterSpec
                {
                    propSet = mors.Select(m => m.type).Distinct().Select(type => new PropertySpec { type = type, all = false, allSpecified = true, pathSet = props }).ToArray(),
                    objectSet = mors.Select(mor => new ObjectSpec { obj = mor, skip = false, skipSpecified = true }).ToArray(),
                };
                // A null reply gives an empty table, and an object whose propSet is null still
                // gets an empty inner table.
                foreach (ObjectContent oc in retrieve(spec) ?? new ObjectContent[0])
                {
                    Hashtable values = new Hashtable();
                    foreach (DynamicProperty property in oc.propSet ?? new DynamicProperty[0])
                    {
                        values[property.name] = property.val;
                    }
                    // Rows are keyed by the MOR Value alone, such as "vm-12", and each holds
                    // property name → val.
                    result[oc.obj.Value] = values;
                }
                return result;
            }
            finally
            {
                // The timer is stopped even when retrieve throws.
                Tally.stopTimer(timer);
            }
        }

        /// <summary>
        /// One property of one object, or null when it is not set.
        /// </summary>
        public object getObjectProperty(ManagedObjectReference mor, string path)
        {
            // A missing object gives no inner table and a missing path gives no entry; the
            // Hashtable indexer returns null in both cases, so null comes back either way.
            Hashtable values = (Hashtable)getObjectProperties("getObjectProperty", new object[] { mor }, new string[] { path })[mor.Value];
            return values == null ? null : values[path];
        }

        public PerfCounterInfo[] getPerformanceCounters()
        {
            return (PerfCounterInfo[])getObjectProperty(_content.perfManager, "perfCounter");
        }

        public PerfEntityMetricBase[] queryPerf(PerfQuerySpec[] specs, string tag)
        {
            checkConnected();
            int timer = Tally.startTimer("queryPerf " + tag);
            try
            {
                // Unlike retrieve, this does not wrap a WebException into ConnectionLostException;
                // the timer is still stopped in the finally.
                return _service.QueryPerf(_content.perfManager, specs);
            }
            finally
            {
                Tally.stopTimer(timer);
            }
        }

        public DateTime getCurrentServerTime()
        {
            checkConnected();
            return _service.CurrentTime(ServiceInstance);
        }

        public CustomFieldDef[] GetAllCustomFieldsDefinitions()
        {
            // Returns an empty array both when there is no custom fields manager and when its
            // field property is unset.
            return _content.customFieldsManager == null ? new CustomFieldDef[0]
                : ((CustomFieldDef[])getObjectProperty(_content.customFieldsManager, "field") ?? new CustomFieldDef[0]);
        }

        public void RefreshHealthStatus(ManagedObjectReference healthStatusSystem)
        {
            _service.RefreshHealthStatusSystem(healthStatusSystem);
        }

        public ManagedObjectReference createCollectorForEvents(EventFilterSpec filter)
        {
            return _service.CreateCollectorForEvents(_content.eventManager, filter);
        }

        public void SetCollectorPageSize(ManagedObjectReference collector, int maxCount)
        {
            _service.SetCollectorPageSize(collector, maxCount);
        }

        public ManagedObjectReference createFilter(PropertyFilterSpec spec, bool partialUpdates)
        {
            // checkForUpdates reports the changes of the filters created here until destroyFilter
            // removes them.
            return _service.CreateFilter(_content.propertyCollector, spec, partialUpdates);
        }

        public void destroyFilter(ManagedObjectReference filter)
        {
            _service.DestroyPropertyFilter(filter);
        }

        /// <summary>
        /// The changes of the session's filters since the version (all of them for ""), or null
        /// when there are none.
        /// </summary>
        public UpdateSet checkForUpdates(string version)
        {
            checkConnected();
            try
            {
                // A WebException becomes ConnectionLostException, as in retrieve.
                return _service.CheckForUpdates(_content.propertyCollector, version);
            }
            catch (WebException e)
            {
                throw new ConnectionLostException(e.Message, e);
            }
        }

        public ManagedObjectReference PowerOnVM_Task(ManagedObjectReference vm, ManagedObjectReference host)
        {
            return _service.PowerOnVM_Task(vm, host);
        }

        public ManagedObjectReference PowerOffVM_Task(ManagedObjectReference vm)
        {
            return _service.PowerOffVM_Task(vm);
        }

        public ManagedObjectReference ResetVM_Task(ManagedObjectReference vm)
        {
            return _service.ResetVM_Task(vm);
        }

        public ManagedObjectReference SuspendVM_Task(ManagedObjectReference vm)
        {
            return _service.SuspendVM_Task(vm);
        }

        public ManagedObjectReference RemoveAllSnapshots_Task(ManagedObjectReference vm)
        {
            return RemoveAllSnapshots_Task(vm, true, false);
        }

        /// <summary>
        /// consolidate is sent only when consolidateSpecified; the server consolidates by default.
        /// </summary>
        public ManagedObjectReference RemoveAllSnapshots_Task(ManagedObjectReference vm, bool consolidate, bool consolidateSpecified)
        {
            // For (consolidate, specified): (false, false) sends true, (false, true) sends false,
            // and (true, either) sends true. So the one-argument overload sends true.
            return _service.RemoveAllSnapshots_Task(vm, consolidate || !consolidateSpecified);
        }

        public ManagedObjectReference RevertToCurrentSnapshot_Task(ManagedObjectReference vm, ManagedObjectReference host)
        {
            return _service.RevertToCurrentSnapshot_Task(vm, host);
        }

        public void RebootGuest(ManagedObjectReference vm)
        {
            _service.RebootGuest(vm);
        }

        public void ShutdownGuest(ManagedObjectReference vm)
        {
            _service.ShutdownGuest(vm);
        }

        public void StandbyGuest(ManagedObjectReference vm)
        {
            _service.StandbyGuest(vm);
        }

        public void ResetGuestInformation(ManagedObjectReference vm)
        {
            _service.ResetGuestInformation(vm);
        }

        public void UnmountToolsInstaller(ManagedObjectReference vm)
        {
            _service.UnmountToolsInstaller(vm);
        }

        public ManagedObjectReference EnterMaintenanceMode_Task(ManagedObjectReference host, int timeout)
        {
            return _service.EnterMaintenanceMode_Task(host, timeout);
        }

        public ManagedObjectReference ExitMaintenanceMode_Task(ManagedObjectReference host, int timeout)
        {
            return _service.ExitMaintenanceMode_Task(host, timeout);
        }

        public ManagedObjectReference PowerOnVApp_Task(ManagedObjectReference vApp)
        {
            return _service.PowerOnVApp_Task(vApp);
        }

        public ManagedObjectReference PowerOffVApp_Task(ManagedObjectReference vApp, bool force)
        {
            return _service.PowerOffVApp_Task(vApp, force);
        }

        public ManagedObjectReference cloneVM_Task(ManagedObjectReference vm, ManagedObjectReference folder, string name, VirtualMachineCloneSpec spec)
        {
            return _service.CloneVM_Task(vm, folder, name, spec);
        }

        public ManagedObjectReference migrateVM(ManagedObjectReference vm, ManagedObjectReference pool, ManagedObjectReference host)
        {
            // The default move priority is always used here.
            return _service.MigrateVM_Task(vm, pool, host, VirtualMachineMovePriority.defaultPriority);
        }

        /// <summary>
        /// The reasons the VM cannot move to the host or pool, as events; none when it can.
        /// </summary>
        public VimApi60.Event[] validateMigration(ManagedObjectReference vm, ManagedObjectReference pool, ManagedObjectReference host)
        {
            // The single VM is wrapped in a one-element array, and the call goes to
            // ServiceInstance.
            return _service.ValidateMigration(ServiceInstance, new ManagedObjectReference[] { vm }, pool, host);
        }
    }
}
