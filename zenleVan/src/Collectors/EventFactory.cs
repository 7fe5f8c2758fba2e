/*
 * Picks an event collector for a monitored target from its system type string, and keeps a
 * rotating schedule of host groups for health checks. EventFactory resolves or receives the type
 * id, maps every supported VC/ESX/ESXi API id to a VcEventCollector, tags it with the id and
 * traces the creation. HealthBalance owns one nInterval that spreads hosts round-robin over a
 * fixed number of WrapperForHostsInterval groups linked into a ring, with one group active at a
 * time. Each GetActive call returns the active group's hosts and moves activity to the next group.
 * QueryResult holds parallel arrays of performance counter results for one object and formats them
 * for tracing.
 */
using System;

using ixtaNex;
using ixtaNex.Collectors;
using System.Collections.Generic;

namespace zenleVan.Collectors {

    // 
    // EventFactory
    // Class to handle the factory of VC collector objects as needed for event harvesting
    // 

    public class EventFactory
    {
        /// <summary>
        /// Trace tag passed to NTrace.post for every message this factory writes.
        /// </summary>
        const string TID = "EFACT";

        // Factory to return event collector class depending on the target types.

        public static VcEventCollectorBase factory (Target t, ixtaNex.FrontEnds.BaseFE frontEnd)
        {
            // The type id is resolved here and then handed to the overload below, so callers that
            // already know the id can call that overload and skip this lookup.
            var i = new Identify(null);
            var typeId = i.getSystemType(t, false);

            return factory(typeId, t, frontEnd);
        }

        /// <summary>
        /// Any id not in the list below, including null, ends in an ArgumentException that names
        /// the id.
        /// </summary>
        public static VcEventCollectorBase factory(string typeId, Target t, ixtaNex.FrontEnds.BaseFE frontEnd)
        {
            try
            {
                VcEventCollectorBase eventCollector;

                // VC:api1 is rejected with its own message rather than falling through to the
                // generic unsupported-type error.
                if (typeId == "VC:api1")
                {
                    throw new ArgumentException("VC:api1 Type not implemented");
                }
                else if (typeId == "VC:api2" ||
                    typeId == "ESX:api2" ||
                    typeId == "VC:api25" ||
                    typeId == "ESX:api25" ||
                    typeId == "ESXi:api25" ||
                    typeId == "VC:api4" ||
                    typeId == "ESX:api4" ||
                    typeId == "ESXi:api4" ||
                    typeId == "VC:api5" ||
                    typeId == "ESX:api5" ||
                    typeId == "ESXi:api5" ||
                    typeId == "VC:api6" ||
                    typeId == "ESXi:api6" ||
                    typeId == "ESX:api6" ||
                    typeId == "VC:api7" ||
                    typeId == "ESXi:api7" ||
                    typeId == "ESX:api7" )
                {
                    // Every listed API id from api2 through api7 shares this one collector class,
                    // so supporting a new version means adding its ids to this condition.
                    eventCollector = new VcEventCollector(t, frontEnd);
                }
                else
                {
                    throw new ArgumentException("Event Collection not supported for this target type, '" + typeId + "'");
                }

                // Common things to do for all collector types.

                eventCollector.setTargetType(typeId);

                // The runtime class name is traced at level 3 together with the type id and the
                // target's hostname.
                var typeName = eventCollector.GetType().Name;
                NTrace.post(3, TID, typeName + " collector [" + typeId + "] created for " + t.hostname);

                return eventCollector;
            }
            catch (Exception e)
            {
                // Every exception is rethrown, so both the ArgumentExceptions above and any
                // failure while building the collector reach the caller.
                throw e;
            }
        }


    }


    // Class implement the health balance logic. 

    public class HealthBalance {
        /// <summary>
        /// Only stored and exposed through IsMultiClustered; the balancing below does not read it.
        /// </summary>
        private readonly bool isMultiClustered;
        /// <summary>
        /// Created once and reused for the object's whole life: SetNewAll clears and refills it
        /// instead of replacing it, so GetActive never sees null here.
        /// </summary>
        private nInterval current_ = new nInterval();

        /// <summary>
        /// Private, so callers must always supply the multi-cluster flag.
        /// </summary>
        private HealthBalance() { }

        public HealthBalance(bool isMulti)
        {
            isMultiClustered = isMulti;
        }

        /// <summary>
        /// Is host in me?
        /// </summary>
        /// <param name="hosts"> Hostnames list, from new topology</param>
        private bool CheckHostForIn(IList<string> hosts)
        {
            // Returns true only when every new host is found in some interval; with no interval
            // list it returns false, which makes SetNewAll rebuild. An empty host list with a
            // non-null interval list passes as true.
            if (current_.WrP != null)
            {
                foreach (var s in hosts)
                {
                    var result = false;
                    // The scan over intervals goes on after a match, but result can only change
                    // from false to true, so one match is enough for the host.
                    foreach (var wraperForHostsInterval in current_.WrP)
                    {
                        if (wraperForHostsInterval.IsHostInMe(s))
                        {
                            result = wraperForHostsInterval.IsHostInMe(s);
                        }
                    }

                    if (result == false)
                    {
                        return false;
                    }
                }
            }
            else
            {
                return false;
            }
            return true;
        }

        /// <summary>
        ///     If in interval there are two host but in new topology only 
        ///     one needs rebuild the the Balance.
        /// </summary>
        /// <param name="hosts">Hostnames list, from new topology</param>
        /// <returns></returns>
        private bool CheckHostForOut(IList<string> hosts)
        {
            // Returns false as soon as any interval holds a host missing from the new list, so a
            // host that left the topology forces a rebuild.
            if (current_.WrP != null)
            {
                foreach (var wraperForHostsInterval in current_.WrP)
                {
                    foreach (var hostWrapper in wraperForHostsInterval.Hosts)
                    {
                        // An empty-name placeholder ends the check with success. SimpleBalance
                        // puts placeholders only in intervals whose index is at least the host
                        // count, which come after every interval holding a real host, so all real
                        // hosts are checked before one is reached.
                        if (string.Compare(hostWrapper.Name, string.Empty) == 0)
                            return true;
                        if (!hosts.Contains(hostWrapper.Name))
                        {
                            return false;
                        }
                    }
                }
            }
            else
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reduces topology nodes to their names, keeping order, so balancing compares and stores
        /// plain hostnames.
        /// </summary>
        private IList<string> Convector(IList<TopologyNode> tpg)
        {         
            IList<string> result = new List<string>();
            foreach (var t in tpg)
            {
                result.Add(t.Name);
            }
            return result;
        }

        /// <summary>
        /// Keeps the current schedule, and with it which interval is active, when the host set
        /// matches in both directions and the interval count is unchanged; otherwise it clears and
        /// rebuilds from scratch. Example: 4 hosts a,b,c,d with inter 3 give intervals [a,d], [b],
        /// [c].
        /// </summary>
        public void SetNewAll(IList<TopologyNode> nHost, int inter)
        {
            var newHosts = Convector(nHost);
            if (CheckHostForIn(newHosts) && CheckHostForOut(newHosts) && current_.TotalInterval == inter)
            {
            }
            else
            {
                current_.ClearAll();
                // With no hosts or a non-positive interval count the schedule stays empty and
                // TotalInterval stays 0, so GetActive returns null and the next call with valid
                // input always rebuilds.
                if (newHosts.Count > 0 && inter > 0)
                {
                    current_.TotalInterval = inter;
                    current_.SimpleBalance(newHosts);
                }
               
            }
        }

        /// <summary>
        /// Not a plain getter: reading the active interval's host list also moves activity to the
        /// next interval, so each call advances the rotation by one step.
        /// </summary>
        public IList<string> GetActive()
        {
            return current_?.GetActive();
        }

        public bool IsMultiClustered => isMultiClustered;

    }

    /// <summary>
    /// What is this? interval's has ten hosts but we must have three hosts per one interval or balance.
    /// We have intervals, host to interval factor, list of intervals wrappers (which wrap the hosts),
    /// interval's wrapper wraps the next interval's wrapper so
    /// </summary>
    public class nInterval 
    {
        /// <summary>
        /// Capacity per interval, read only by BalanceByActive; at zero that method places no hosts
        /// and leaves WrP untouched.
        /// </summary>
        private int _totalHostByInterval;
        private int _totalInterval;
        private IList<WrapperForHostsInterval> _wrP;

        public int TotalHostByInterval
        {
            get => _totalHostByInterval;
            set => _totalHostByInterval = value;
        }

        public int TotalInterval
        {
            get => _totalInterval;
            set => _totalInterval = value;
        }

        public IList<WrapperForHostsInterval> WrP
        {
            get => _wrP;
            set => _wrP = value;
        }

        /// <summary>
        /// Returns the first active wrapper in list order, or null when there is none.
        /// </summary>
        private WrapperForHostsInterval GetActiveInterval
        {
            get
            {
                if (WrP != null)
                {
                    foreach (var wr in WrP)
                    {
                        if (wr.Active)
                            return wr;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Rebuilds with the old active group's hosts kept together in the first slot. Hosts go in
        /// order into at most TotalInterval-1 new groups of up to TotalHostByInterval; hosts beyond
        /// that are left out. Example: 3 intervals, 2 per interval, hosts a,b,c,d,e, b active
        /// before: groups [b], [a], [c,d], e unplaced.
        /// </summary>
        public void BalanceByActive(List<string> host)
        {
            int GetHost = 0;
            
            WrapperForHostsInterval oldActiveIwr = GetActiveInterval;
            WrapperForHostsInterval oldBusyIwr = new WrapperForHostsInterval();
            var built = new List<WrapperForHostsInterval>();
            for (int i = 0; i < TotalInterval - 1 && GetHost < host.Count; i++)
            {
                WrapperForHostsInterval newIwr = new WrapperForHostsInterval();
                for (int i1 = 0; i1 < TotalHostByInterval && GetHost < host.Count; i1++, GetHost++)
                {
                    // A host from the old active group still takes a slot in this loop and
                    // advances GetHost, even though it goes to the busy group, so the new group
                    // here can end up smaller than TotalHostByInterval.
                    if (oldActiveIwr != null && ((oldActiveIwr.IsHostInMe(host[GetHost])) 
                             && oldBusyIwr.Hosts.Count < TotalHostByInterval))
                    {
                        oldBusyIwr.Hosts.Add(new HostWrapper(host[GetHost],true));
                    }
                    else
                    {
                        newIwr.Hosts.Add(new HostWrapper(host[GetHost], false));
                    }
                }
                // Groups that received no host are dropped, so the ring only holds non-empty
                // groups.
                if (newIwr.Hosts.Count > 0)
                    built.Add(newIwr);
            }
            if (oldBusyIwr.Hosts.Count > 0)
                built.Insert(0, oldBusyIwr);
            // Links each group to the next and the last back to the first; a single group links to
            // itself.
            for (int k = 0; k < built.Count; k++)
                built[k].Next = built[(k + 1) % built.Count];
            if (built.Count > 0)
            {
                // New groups start inactive, so toggling only the first one without following Next
                // leaves it the sole active group. When nothing was built, the existing WrP is
                // kept as it is.
                built[0].ChangeActive(false);
                WrP = built;
            }
        }

        //Simple balancer based on iWrHInt
        public void SimpleBalance(IList<string> host)
        {
            NTrace.post(4, "RefreshBalance", $"Total hosts {host.Count} , total intervals {TotalInterval}");
            foreach (var s in host)
            {
                NTrace.post(4, "RefreshBalance", $"Host {s}");
            }

            for (var i = 0; i < TotalInterval; i++)
            {
                WrapperForHostsInterval lWr = new WrapperForHostsInterval();
                NTrace.post(4, "RefreshBalance", $"Setting up new interval # { i}");
                //Simple distributor
                if (i < host.Count)
                {
                    for (int j = 0; j < host.Count; j++)
                    {
                        if (j % TotalInterval == i)
                        {
                            lWr.Hosts.Add(new HostWrapper(host[j], false));
                            NTrace.post(4, "RefreshBalance", $"Host {host[j]} added to interval {i}");
                        }
                    }
                }
                else
                {
                    // An interval with no host gets one empty-name placeholder, so every interval
                    // in the ring has at least one entry. Example: hosts a,b with 3 intervals give
                    // [a], [b], [""].
                    lWr.Hosts.Add(new HostWrapper(string.Empty,false));
                    NTrace.post(4, "RefreshBalance",
                        $"Empty host added to interval {i}");
                }
                // The first interval is toggled from its initial inactive state, making it the one
                // GetActive returns first.
                if (i == 0)
                {
                    lWr.ChangeActive(false);
                }

               
                if (WrP == null)
                    WrP = new List<WrapperForHostsInterval>();

                WrP.Add(lWr);

                if (i > 0)
                {
                    WrP[i - 1].Next = WrP[i];
                }
                // Closes the ring from the last interval back to the first; with one interval it
                // points to itself.
                if ((i + 1) == TotalInterval)
                {
                    WrP[i].Next = WrP[0];
                }
            }

            // Trace-only pass that lists the real hosts scheduled; placeholders are skipped.
            if (WrP != null)
                foreach (var wraperForHostsInterval in WrP)
                {
                    foreach (var hostWrapper in wraperForHostsInterval.Hosts)
                    {
                        if(!string.IsNullOrEmpty(hostWrapper.Name))
                        {
                            NTrace.post(4, "RefreshBalance",
                            $"Host {hostWrapper.Name} in refresh health status...");
                        }
                    }
                }
        }

        /// <summary>
        /// Returns the first active group through ListHost, whose getter rotates activity. With
        /// ring [a,d], [b], [c], successive calls return [a,d], [b], [c], [a,d]. A placeholder
        /// group yields a list holding one empty string.
        /// </summary>
        public IList<string> GetActive()
        {
            if (WrP != null)
                foreach (var wraperForHostsInterval in WrP)
                {
                    if (wraperForHostsInterval.Active)
                    {
                        return wraperForHostsInterval.ListHost;
                    }
                }
            return null;
        }

        /// <summary>
        /// Empties the existing list object rather than dropping it, and resets both counts to 0,
        /// which SetNewAll's unchanged-interval check then compares against.
        /// </summary>
        public void ClearAll()
        {
            if (WrP != null)
                WrP.Clear();
            TotalInterval = 0;
            TotalHostByInterval = 0;
        }

    }

    /// <summary>
    /// One wrapper for a list of hosts, also wrapper is a double-linked model
    /// </summary>
    public class WrapperForHostsInterval
    {
        /// <summary>
        /// Starts false; only ChangeActive flips it.
        /// </summary>
        private bool isActive;

        IList<HostWrapper> t_hosts_list = new List<HostWrapper>();

        private WrapperForHostsInterval w_rp;

        /// <summary>
        /// Toggles rather than sets, and copies the new state onto every host. With ifNext true it
        /// also toggles Next once with ifNext false, so the change never goes past one neighbour.
        /// In a one-group ring Next is the group itself, so it is toggled off and back on and stays
        /// active.
        /// </summary>
        public void ChangeActive(bool ifNext)
        {
            isActive = !isActive;
            foreach (var h in t_hosts_list)
            {
               h.Active = isActive;
            }
            if (ifNext)
            {
                if(w_rp != null)
                    w_rp.ChangeActive(!ifNext);
            }
        }

        /// <summary>
        /// Exposes the live list, which nInterval fills directly.
        /// </summary>
        public IList<HostWrapper> Hosts => t_hosts_list;

        /// <summary>
        /// Copies the names and then toggles this group and its Next, so every read moves the
        /// active mark one step along the ring, and a second read of the same group toggles it back
        /// on.
        /// </summary>
        public IList<string> ListHost
        {
            get
            {
                IList<string> result = new List<string>();
                foreach (var hostWrapper in t_hosts_list)
                {
                    result.Add(hostWrapper.Name);
                }
                ChangeActive(true);
                return result;
            }
        }

       


        public bool Active => isActive;

        public WrapperForHostsInterval Next
        {
            get => w_rp;
            set => w_rp = value;
        }

        /// <summary>
        /// Exact, case-sensitive name match; an empty hostname matches a placeholder entry.
        /// </summary>
        public bool IsHostInMe(string hostname)
        {
            foreach (var hostWrapper in t_hosts_list)
            {
                if (string.Compare(hostWrapper.Name, hostname) == 0)
                {
                    return true;
                }
            }
            return false;
        }

    }

    /// <summary>
    /// Active mirrors the owning group's state through ChangeActive; BalanceByActive creates the
    /// kept hosts as active from the start.
    /// </summary>
    public class HostWrapper
    {
       
        private string _name;
        private bool _active;

        public string Name { get => _name; set => _name = value; }
        public bool Active { get => _active; set => _active = value; }

        public HostWrapper (string name, bool active)
        {
            Name = name;
            Active = active;
        }
    }



    // Wrappers for the querying of performance metrics
    // 
    // eg, result = perfCounterVM(i).queryPerforamnce()   // generally same for host and vm
    // 
    // ctr = result.counters.lookupLorbetiaName(result.counterId[pos], result.ctrGroup);
    // val = result.result[pos];

    // Result Object for the QueryPerformance
    public class QueryResult
    {
        public string              mor;         // dynamic ({errr...what?})
        public string              name;        // eg, "Win8VM1"
        public Counters            counters;    // handle back to the query master
        public Counters.counterGroup ctrGroup;  // which base counters are we looking at
        public DateTime            timestamp;   // sample time of this result
        public int                 sampleSecs;  // samplingInterval
        /// <summary>
        /// Length of all three arrays below and the loop bound in ToString.
        /// </summary>
        public int                 instanceCount;
        public int[]               counterId;   // [instanceCount] unambiguous stat counter id
        public string[]            instance;    // [instanceCount] instance ID - indexed
        public long[]              result;      // [instanceCount] result value as 64 bit int

        public QueryResult(string mor, string name, 
                           Counters counters, Counters.counterGroup ctrGroup, 
                           DateTime timestamp, int sampleSecs)
        {
            this.mor        = mor;
            this.name       = name;
            this.counters   = counters;
            this.ctrGroup   = ctrGroup;
            this.timestamp  = timestamp;
            this.sampleSecs = sampleSecs;

            // Starts with zero-length arrays so ToString works before setValues is called.
            this.instanceCount = 0;
            this.counterId = new int[instanceCount];
            this.instance  = new string[instanceCount];
            this.result    = new long[instanceCount];
        }

        /// <summary>
        /// The three lists must be parallel: instanceCount comes from counterId alone, and ToString
        /// indexes all three at the same position. ArrayList.ToArray(Type) throws
        /// InvalidCastException if an element is not of the given type.
        /// </summary>
        public void setValues (System.Collections.ArrayList counterId,
                               System.Collections.ArrayList instance,
                               System.Collections.ArrayList result)
        {
            this.instanceCount = counterId.Count;
            this.counterId     = (int[]) counterId.ToArray(typeof(int));
            this.instance      = (string[])instance.ToArray(typeof(string));
            this.result        = (Int64[])result.ToArray(typeof(long));
        }

        /// <summary>
        /// Writes one header line, then one line per instance with the counter name looked up
        /// through counters for ctrGroup, shown as "???" when the lookup returns null; counters is
        /// used only when instanceCount is above zero.
        /// </summary>
        public override string ToString()
        {
            string NL = "\r\n";
            string s = NL + "QueryResult: mor=" + mor;
            s += " name=" + name;
            s += " " + timestamp.ToString();
            s += " [" + sampleSecs + " secs]" + NL;

            for (int i=0; i < instanceCount; i++)
            {
                string nname = counters.lookupLorbetiaName(
                    counterId[i], ctrGroup);
                s += String.Format("{0,-2:n}: counterId={1,-6} {2,-28} instance='{3}' result={4}{5}",
                       i.ToString(), 
                       counterId[i], 
                       nname==null? "???" : nname, 
                       instance[i],
                       result[i], NL);
            }

            return s;
        }

    }  // QueryResult

}  // zenleVan.Collectors
