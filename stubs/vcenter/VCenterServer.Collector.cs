// The operations of the vCenter stand-in that the collector's vSphere client (025 VimClient)
// calls besides those in VCenterServer.cs: performance values, the event history collector with
// its property filter, the server clock, CIM tickets, and the VM, host and vApp tasks, which
// change the inventory and finish at once (their Task object's "info" is success or error).
namespace Stubs.VCenter
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Threading;
    using VimApi60;

    public sealed partial class VCenterServer
    {
        // Event history collectors: page size by collector id; property filters: (session, watched objects) by id.
        readonly Dictionary<string, int> eventCollectors = new Dictionary<string, int>();
        readonly Dictionary<string, Tuple<string, ManagedObjectReference[]>> filters = new Dictionary<string, Tuple<string, ManagedObjectReference[]>>();
        int clones;

        // Hands each request of the listener to the handler on the thread pool until it is closed.
        // The close returned waits for the handlers that are answering: HttpListener.Close answers
        // the open requests itself, and a second writer on a TLS stream fails.
        internal static Action Serve(HttpListener listener, Action<HttpListenerContext> handle)
        {
            var gate = new ReaderWriterLockSlim();
            var closed = false;
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        var context = listener.GetContext();
                        ThreadPool.QueueUserWorkItem(_ =>
                        {
                            gate.EnterReadLock();
                            try
                            {
                                if (!closed)
                                    handle(context);
                            }
                            catch (Exception e)
                            {
                                // The client aborted its call: the answer has nowhere to go.
                                Console.Error.WriteLine("No answer to " + context.Request.Url + ": " + e.GetBaseException().Message);
                            }
                            finally
                            {
                                gate.ExitReadLock();
                            }
                        });
                    }
                    catch (Exception)
                    {
                        return;
                    }
                }
            }) { IsBackground = true }.Start();
            return () =>
            {
                gate.EnterWriteLock();
                try
                {
                    closed = true;
                    listener.Close();
                }
                finally
                {
                    gate.ExitWriteLock();
                }
            };
        }

        void AddCollectorOperations()
        {
            operations["CurrentTime"] = c => DateTime.UtcNow;
            operations["QueryPerf"] = c => QueryPerf((PerfQuerySpec[])c.Args[1]);
            // Does nothing and answers null. In vSphere this call makes the host's health status
            // system refresh its sensor data.
            operations["RefreshHealthStatusSystem"] = c => null;
            operations["CreateCollectorForEvents"] = c =>
            {
                var id = "session[" + c.Session + "]" + Guid.NewGuid();
                eventCollectors[id] = 10;
                return new ManagedObjectReference { type = "EventHistoryCollector", Value = id };
            };
            operations["SetCollectorPageSize"] = c => eventCollectors[EventCollector(c.Args[0])] = (int)c.Args[1];
            operations["CreateFilter"] = c =>
            {
                var id = "filter-" + Guid.NewGuid();
                filters[id] = Tuple.Create(c.Session, (((PropertyFilterSpec)c.Args[1]).objectSet ?? new ObjectSpec[0]).Select(o => o.obj).ToArray());
                return new ManagedObjectReference { type = "PropertyFilter", Value = id };
            };
            operations["DestroyPropertyFilter"] = c => filters.Remove(((ManagedObjectReference)c.Args[0]).Value);
            operations["CheckForUpdates"] = c => CheckForUpdates(c.Session, (string)c.Args[1]);
            operations["PowerOnVM_Task"] = c => Task(() => Power(Vm(c.Args[0]), VirtualMachinePowerState.poweredOn, VirtualMachinePowerState.poweredOff, VirtualMachinePowerState.suspended));
            operations["PowerOffVM_Task"] = c => Task(() => Power(Vm(c.Args[0]), VirtualMachinePowerState.poweredOff, VirtualMachinePowerState.poweredOn, VirtualMachinePowerState.suspended));
            operations["ResetVM_Task"] = c => Task(() => Power(Vm(c.Args[0]), VirtualMachinePowerState.poweredOn, VirtualMachinePowerState.poweredOn));
            operations["SuspendVM_Task"] = c => Task(() => Power(Vm(c.Args[0]), VirtualMachinePowerState.suspended, VirtualMachinePowerState.poweredOn));
            // RebootGuest, ShutdownGuest and StandbyGuest set the new power state before they
            // return, and RebootGuest leaves it poweredOn. In vSphere these calls only ask the
            // guest through VMware Tools and return at once; the VM's state changes later, if the
            // guest complies.
            operations["RebootGuest"] = c => Power(Vm(c.Args[0]), VirtualMachinePowerState.poweredOn, VirtualMachinePowerState.poweredOn);
            operations["ShutdownGuest"] = c => Power(Vm(c.Args[0]), VirtualMachinePowerState.poweredOff, VirtualMachinePowerState.poweredOn);
            operations["StandbyGuest"] = c => Power(Vm(c.Args[0]), VirtualMachinePowerState.suspended, VirtualMachinePowerState.poweredOn);
            // ResetGuestInformation and UnmountToolsInstaller only check that the reference is a
            // virtual machine and change nothing. In vSphere they clear the guest information and
            // unmount the tools installer.
            operations["ResetGuestInformation"] = c => { Vm(c.Args[0]); return null; };
            operations["UnmountToolsInstaller"] = c => { Vm(c.Args[0]); return null; };
            operations["RemoveAllSnapshots_Task"] = c => Task(() => Vm(c.Args[0]).Props.Remove("snapshot"));
            operations["RevertToCurrentSnapshot_Task"] = c => Task(() =>
            {
                if (Vm(c.Args[0]).Get("snapshot") == null)
                    throw new VimException(new InvalidState(), "The virtual machine has no current snapshot.");
                return null;
            });
            operations["EnterMaintenanceMode_Task"] = c => Task(() => Maintenance(Get(c.Args[0]), true));
            operations["ExitMaintenanceMode_Task"] = c => Task(() => Maintenance(Get(c.Args[0]), false));
            // A vApp's task powers its VMs; its result is empty, as a VM's is.
            operations["PowerOnVApp_Task"] = c => Task(() => Refs(Get(c.Args[0]), "vm").Select(Get).Where(vm => State(vm) != VirtualMachinePowerState.poweredOn)
                .Select(vm => Power(vm, VirtualMachinePowerState.poweredOn, VirtualMachinePowerState.poweredOff, VirtualMachinePowerState.suspended)).LastOrDefault());
            operations["PowerOffVApp_Task"] = c => Task(() => Refs(Get(c.Args[0]), "vm").Select(Get).Where(vm => State(vm) != VirtualMachinePowerState.poweredOff)
                .Select(vm => Power(vm, VirtualMachinePowerState.poweredOff, VirtualMachinePowerState.poweredOn, VirtualMachinePowerState.suspended)).LastOrDefault());
            operations["CloneVM_Task"] = c => Task(() => Clone(Vm(c.Args[0]), Get(c.Args[1]), (string)c.Args[2], (VirtualMachineCloneSpec)c.Args[3]));
            operations["MigrateVM_Task"] = c => Task(() => Migrate(Vm(c.Args[0]), c.Args[1] == null ? null : Get(c.Args[1]), c.Args[2] == null ? null : Get(c.Args[2])));
            operations["ValidateMigration"] = c => ValidateMigration(c.Args[3] == null ? null : Get(c.Args[3]));
        }

        HostServiceTicket Ticket(ManagedObject host)
        {
            var ticket = new HostServiceTicket { host = host.Name, sessionId = Guid.NewGuid().ToString() };
            inv.Tickets[ticket.sessionId] = host;
            return ticket;
        }

        string EventCollector(object reference)
        {
            var id = ((ManagedObjectReference)reference).Value;
            if (!eventCollectors.ContainsKey(id))
                throw new VimException(new ManagedObjectNotFound { obj = (ManagedObjectReference)reference }, "The object has already been deleted or has not been completely created");
            return id;
        }

        // The values of the requested counters (all the entity has for no metric ids), the last
        // maxSample of them, at the interval of the query (20 s if none) up to now.
        PerfEntityMetricBase[] QueryPerf(PerfQuerySpec[] specs)
        {
            var now = DateTime.UtcNow;
            var result = new List<PerfEntityMetricBase>();
            foreach (var spec in specs ?? new PerfQuerySpec[0])
            {
                var entity = Get(spec.entity);
                List<PerfValues> all;
                if (!inv.Perf.TryGetValue(entity.Id, out all))
                    continue;
                var wanted = all.Where(v => spec.metricId == null || spec.metricId.Any(m => m.counterId == v.Counter && (m.instance == "*" || (m.instance ?? "") == v.Instance))).ToList();
                if (wanted.Count == 0)
                    continue;
                var count = wanted.Max(v => v.Values.Length);
                if (spec.maxSampleSpecified && spec.maxSample > 0)
                    count = Math.Min(count, spec.maxSample);
                var interval = spec.intervalIdSpecified ? spec.intervalId : 20;
                result.Add(new PerfEntityMetric
                {
                    entity = entity.Ref,
                    sampleInfo = Enumerable.Range(0, count).Select(i => new PerfSampleInfo { timestamp = now.AddSeconds(-interval * (count - 1 - i)) }).ToArray(),
                    value = wanted.Select(v => (PerfMetricSeries)new PerfMetricIntSeries
                    {
                        id = new PerfMetricId { counterId = v.Counter, instance = v.Instance },
                        value = v.Values.Skip(Math.Max(0, v.Values.Length - count)).ToArray(),
                    }).ToArray(),
                });
            }
            return result.ToArray();
        }

        // The latest page (newest first) of each event collector that the session's filters watch;
        // the version is the number of events, and null answers a caller that has seen them all.
        UpdateSet CheckForUpdates(string session, string version)
        {
            var current = inv.Events.Count.ToString();
            if (version == current)
                return null;
            // Only watched objects that are event collectors are reported, each as a full
            // assignment of latestPage. Other objects in the filter's spec, and its property and
            // traversal specs, are ignored. In vSphere a filter reports changes to any selected
            // property of any object its spec reaches.
            var updates = filters.Where(f => f.Value.Item1 == session).Select(f => new PropertyFilterUpdate
            {
                filter = new ManagedObjectReference { type = "PropertyFilter", Value = f.Key },
                objectSet = f.Value.Item2.Where(o => o != null && eventCollectors.ContainsKey(o.Value)).Select(o => new ObjectUpdate
                {
                    kind = string.IsNullOrEmpty(version) ? ObjectUpdateKind.enter : ObjectUpdateKind.modify,
                    obj = o,
                    changeSet = new[]
                    {
                        new PropertyChange
                        {
                            name = "latestPage", op = PropertyChangeOp.assign,
                            val = Enumerable.Reverse(inv.Events).Take(eventCollectors[o.Value]).ToArray(),
                        },
                    },
                }).ToArray(),
            }).Where(u => u.objectSet.Length > 0).ToArray();
            return updates.Length == 0 ? null : new UpdateSet { version = current, filterSet = updates };
        }

        ManagedObjectReference Task(Func<object> work)
        {
            // The work runs inside the call, so the Task object is created already finished, with
            // state success or error and its result. In vSphere the call returns while the task is
            // still queued or running, and its info changes as the task progresses.
            var info = new TaskInfo { state = TaskInfoState.success };
            try
            {
                info.result = work();
            }
            catch (VimException e)
            {
                info.state = TaskInfoState.error;
                info.error = new LocalizedMethodFault { localizedMessage = e.Message };
            }
            var task = new ManagedObject { Type = "Task", Id = "task-" + (++tasks) };
            task.Props["info"] = info;
            inv.Objects.Add(task.Id, task);
            return task.Ref;
        }

        ManagedObject Vm(object reference)
        {
            var vm = Get(reference);
            if (vm.Type != "VirtualMachine")
                throw new VimException(new InvalidState(), vm.Name + " is not a virtual machine.");
            return vm;
        }

        static VirtualMachinePowerState State(ManagedObject vm)
        {
            return (VirtualMachinePowerState)(vm.Get("runtime.powerState") ?? VirtualMachinePowerState.poweredOff);
        }

        // Moves the VM to the power state when it is in one of the states the operation allows.
        object Power(ManagedObject vm, VirtualMachinePowerState to, params VirtualMachinePowerState[] from)
        {
            var state = State(vm);
            if (true.Equals(vm.Get("config.template")))
                throw new VimException(new InvalidState(), "The operation is not supported on the template " + vm.Name + ".");
            if (!from.Contains(state))
                throw new VimException(new InvalidPowerState { existingState = state }, "The attempted operation cannot be performed in the current state (" + state + ").");
            object runtime;
            if (vm.Props.TryGetValue("runtime", out runtime) && runtime is VirtualMachineRuntimeInfo)
                ((VirtualMachineRuntimeInfo)runtime).powerState = to;
            else
                vm.Props["runtime.powerState"] = to;
            return null;
        }

        object Maintenance(ManagedObject host, bool enter)
        {
            if (true.Equals(host.Get("summary.runtime.inMaintenanceMode")) == enter)
                throw new VimException(new InvalidState(), host.Name + (enter ? " is already" : " is not") + " in maintenance mode.");
            var summary = host.Get("summary") as HostListSummary;
            if (summary != null && summary.runtime != null)
                summary.runtime.inMaintenanceMode = enter;
            else
                host.Props["summary.runtime.inMaintenanceMode"] = enter;
            return null;
        }

        ManagedObjectReference[] Refs(ManagedObject mo, string prop)
        {
            return mo.Get(prop) as ManagedObjectReference[] ?? new ManagedObjectReference[0];
        }

        // A new VM in the folder with the template's properties, in the pool of the spec (or the
        // template's) and on the template's host, powered on if the spec says so.
        object Clone(ManagedObject template, ManagedObject folder, string name, VirtualMachineCloneSpec spec)
        {
            if (folder.Children.Any(c => c.Name == name))
                throw new VimException(new InvalidState(), "The name '" + name + "' already exists.");
            var vm = new ManagedObject { Type = "VirtualMachine", Id = "vm-clone-" + (++clones), Name = name, Parent = folder };
            foreach (var prop in template.Props.Where(p => p.Key != "runtime" && p.Key != "snapshot"))
                vm.Props[prop.Key] = prop.Value;
            vm.Props["runtime"] = new VirtualMachineRuntimeInfo { powerState = spec != null && spec.powerOn ? VirtualMachinePowerState.poweredOn : VirtualMachinePowerState.poweredOff };
            vm.Props["config.template"] = spec != null && spec.template;
            folder.Children.Add(vm);
            inv.Objects.Add(vm.Id, vm);
            var pool = spec != null && spec.location != null && spec.location.pool != null ? Get(spec.location.pool) : (template.Get("resourcePool") is ManagedObjectReference ? Get(template.Get("resourcePool")) : null);
            if (pool != null)
            {
                vm.Props["resourcePool"] = pool.Ref;
                pool.Props["vm"] = Refs(pool, "vm").Concat(new[] { vm.Ref }).ToArray();
            }
            foreach (var host in inv.Objects.Values.Where(o => o.Type == "HostSystem" && Refs(o, "vm").Any(r => r.Value == template.Id)).ToList())
                host.Props["vm"] = Refs(host, "vm").Concat(new[] { vm.Ref }).ToArray();
            return vm.Ref;
        }

        object Migrate(ManagedObject vm, ManagedObject pool, ManagedObject host)
        {
            var problems = ValidateMigration(host);
            if (problems.Length > 0)
                throw new VimException(new InvalidState(), problems[0].fullFormattedMessage);
            foreach (var o in inv.Objects.Values.Where(o => (host != null && o.Type == "HostSystem") || (pool != null && Inventory.IsA(o.Type, "ResourcePool"))).ToList())
                if (o == host || o == pool)
                    o.Props["vm"] = Refs(o, "vm").Where(r => r.Value != vm.Id).Concat(new[] { vm.Ref }).ToArray();
                else if (Refs(o, "vm").Any(r => r.Value == vm.Id))
                    o.Props["vm"] = Refs(o, "vm").Where(r => r.Value != vm.Id).ToArray();
            if (pool != null)
                vm.Props["resourcePool"] = pool.Ref;
            return null;
        }

        // Why a VM cannot move to the host: it is in maintenance mode or not connected.
        Event[] ValidateMigration(ManagedObject host)
        {
            // Only the target host's maintenance mode and connection state are checked, and
            // nothing about the VM or the pool. vSphere's ValidateMigration also tests the VMs
            // against the target for compatibility and resources.
            var problems = new List<Event>();
            if (host != null && true.Equals(host.Get("summary.runtime.inMaintenanceMode")))
                problems.Add(new Event { createdTime = DateTime.UtcNow, fullFormattedMessage = "Host " + host.Name + " is in maintenance mode." });
            var connection = host == null ? null : host.Get("summary.runtime.connectionState");
            if (connection != null && !HostSystemConnectionState.connected.Equals(connection))
                problems.Add(new Event { createdTime = DateTime.UtcNow, fullFormattedMessage = "Host " + host.Name + " is " + connection + "." });
            return problems.ToArray();
        }
    }
}
