/*
 * Turns the HBA group of each State snapshot for one host into storage-connectivity events. OnNext
 * builds two maps keyed by datastore name: one of path keys in the down state and one of path keys
 * in the up state. It then asks StateUtil, in a fixed order, whether the host is resolved, partly
 * redundant or down, and posts at most one event to the snapshot's front end. _globalState and
 * _upState carry the last outcome and the last up map between calls, so the same snapshot can lead
 * to different events depending on what came before.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LsCommon;
using ixtaNex;
using ixtaNex.FrontEnds;
using zenleVan.Collectors;

namespace zenleVan.SensorObserver
{
    public class HbaStateReporter : IObserver<State>
    {
        private const string TID = "HBA";
        /// <summary>
        /// Host id that a snapshot's _id must equal; snapshots for any other host are ignored.
        /// </summary>
        private readonly string _instName = string.Empty;
        
        /// <summary>
        /// Up map from the previous HBA snapshot. The finally block replaces it after every parse,
        /// even a failed one. It is null until the first HBA snapshot, and CheckState treats null
        /// as new paths having appeared.
        /// </summary>
        private Dictionary<string, HashSet<string>> _upState;

        /// <summary>
        /// Starts at unknown, the enum's first member, so a first snapshot without down paths posts
        /// the resolved event.
        /// </summary>
        private HealthState _globalState;

        /// <summary>
        /// Unsubscribe disposes this, so Subscribe must first have set it from a non-null provider.
        /// </summary>
        private IDisposable _unsubscriber;

        public HbaStateReporter(string name)
        {
            _instName = name;
        }


        /// <summary>
        /// A null provider is skipped but the completion trace is still written; exceptions from
        /// the provider are logged, not rethrown.
        /// </summary>
        public virtual void Subscribe(IObservable<State> provider)
        {
            try
            {
                if (provider != null)
                    _unsubscriber = provider.Subscribe(this);

                NTrace.post((int) Trace.info, TID, $"Subscribe for {_instName} completed");
            }
            catch (Exception e) { NTrace.post((int)Trace.error, TID, "Subscribe failed, " + e); }
        }

        public void OnCompleted()
        {
            try
            {
                NTrace.post((int) Trace.info, TID, $"StateReporter for {_instName} unsubscribe");
                Unsubscribe();
            }
            catch (Exception e) { NTrace.post((int)Trace.error, TID, "OnCompleted failed, " + e); }
        }

        public virtual void Unsubscribe()
        {
            _unsubscriber.Dispose();
        }

        /// <summary>
        /// Provider errors are ignored and the subscription stays in place.
        /// </summary>
        public void OnError(Exception error)
        {
        }

        public void OnNext(State value)
        {
           // Null snapshots and snapshots for other hosts are dropped before any state changes.
           if (value == null || _instName != value._id)
                return;
            // Получаем состояние стораджей 
            // В словаре newDowState собираются все ds у которых на хосте хоть 1 хба отвалилась. hba:ds:adapter
            // В словаре newUpState собираются все ds у которых есть активный adapter On\Standby newState[ds]
            Dictionary<string, HealthState> sensorsState;
            // Both maps end up with the same datastore keys, because ParseHealthStats adds every
            // datastore whatever its state. StateUtil and ParseMessageTest rely on this when they
            // index one map with the other's keys.
            var newState = new Dictionary<string, HashSet<string>>();
            var newDownState = new Dictionary<string, HashSet<string>>();
            if (value.GetSensorsStateStorage.TryGetValue(TID, out sensorsState))
            {
                try
                {
                    ParseHealthStats(sensorsState, newDownState, HealthState.down);
                    ParseHealthStats(sensorsState, newState, HealthState.up);

                    // Order matters: resolved, then redundancy, then down. Example: ds1 has one
                    // down and one up path and ds2 only up paths, so it is not resolved,
                    // redundancy holds and a warning is posted. If no branch matches, such as
                    // global already up with no down and no new up paths, nothing is posted and
                    // _globalState is kept. The redundancy and down checks ignore _globalState, so
                    // each snapshot still in that condition posts again.
                    if (StateUtil.CheckResolveConditionByEntity(_globalState, newState, newDownState, _upState))
                    {
                        PostStateEvent(ParseMessageTest(newState, newDownState), value._FrontEnd, HealthState.up);
                        _globalState = HealthState.up;
                    }
                    else if (StateUtil.CheckRedundensyState(_globalState, newState, newDownState))
                    {
                        PostStateEvent(ParseMessageTest(newState, newDownState), value._FrontEnd, HealthState.redundancy);
                        _globalState = HealthState.redundancy;
                    }
                    else if (StateUtil.CheckRedState(_globalState, newDownState))
                    {
                        PostStateEvent(ParseMessageTest(newState, newDownState), value._FrontEnd, HealthState.down); 
                        _globalState = HealthState.down;
                    }
                }
                catch (Exception e) { NTrace.post((int)Trace.error, TID, "HbaStateReporter.OnNext error [" + _instName + "], " + e); }
                finally { _upState = newState; }
            }
            else
            { 
                // No HBA group means notassigned is posted on every such snapshot. State creates
                // the group whenever it sees an HBA-typed sensor, even if it accepts none of its
                // states.
                PostStateEvent("",value._FrontEnd, HealthState.notassigned);
                _globalState = HealthState.notassigned;
            }
        }

        /// <summary>
        /// The datastore of a key is the text after its last "DS:". For each datastore, the keys in
        /// stateFor with that datastore are collected. Example: "vmhba1,p1DS:ds1" is down and
        /// "vmhba2,p2DS:ds1" is up; with stateFor down this gives ds1 → {"vmhba1,p1DS:ds1"}. A
        /// datastore with no key in stateFor still gets an empty set.
        /// </summary>
        private static void ParseHealthStats(Dictionary<string, HealthState> healthState, Dictionary<string, HashSet<string>> newDownState, HealthState stateFor)
        {
            foreach (var ds in healthState.Keys.Select(hba => hba.Substring(hba.LastIndexOf("DS:", StringComparison.Ordinal) + 3, hba.Length - hba.LastIndexOf("DS:", StringComparison.Ordinal) - 3)))
            {
                HashSet<string> existingHbaOrSanState;
                // One datastore appears once per path key, so a repeat recomputes the same set and
                // the union leaves it unchanged.
                if (newDownState.TryGetValue(ds, out existingHbaOrSanState))
                {
                    // Keys are matched on the full datastore name, extracted the same way as ds.
                    var newHbaOrSanState = new HashSet<string>(healthState.Keys.Where(adpter => healthState[adpter] == stateFor && adpter.Substring(adpter.LastIndexOf("DS:", StringComparison.Ordinal) + 3) == ds));
                    newDownState[ds] = new HashSet<string>(existingHbaOrSanState.Union(newHbaOrSanState));
                }
                else
                {
                    var newHbaOrSanState = new HashSet<string>(healthState.Keys.Where(adpter => healthState[adpter] == stateFor && adpter.Substring(adpter.LastIndexOf("DS:", StringComparison.Ordinal) + 3) == ds));
                    newDownState[ds] = new HashSet<string>(newHbaOrSanState);
                }
            }
        }

        /// <summary>
        /// Datastores with both down and up paths go to the redundancy section, listing dead paths
        /// then active ones. Those with down paths but no up paths go to the All Paths Down
        /// section. A datastore with no down paths adds nothing, because GetDsPerPath gets an empty
        /// set. The result is empty when no datastore has a down path.
        /// </summary>
        private static string ParseMessageTest(Dictionary<string, HashSet<string>> newUpState,
            Dictionary<string, HashSet<string>> newDownState)
        {
            var downMesageDict = new Dictionary<string, HashSet<string>>();
            var redundensyActiveMessageDict = new Dictionary<string, HashSet<string>>();
            var redundensyDownMesageDict = new Dictionary<string, HashSet<string>>();
            foreach (var ds in newDownState.Keys)
            {
                if (newDownState[ds].Count > 0 && newUpState[ds].Count > 0)
                {
                    GetDsPerPath(newDownState, ds, redundensyDownMesageDict, " is dead");
                    GetDsPerPath(newUpState, ds, redundensyActiveMessageDict, " is active");
                }
                else
                {
                    GetDsPerPath(newDownState, ds, downMesageDict, " is dead");
                }
            }

            var message = new StringBuilder();
            foreach (var ds in downMesageDict.Keys)
                message.Append("\r\n\r\nThe following Datastores are unreachable (All Paths Down) -  \r\n" + ds +
                               "\r\nPath " + string.Join("\r\nPath ", downMesageDict[ds]));
            foreach (var ds in redundensyDownMesageDict.Keys)
                message.Append(
                    "\r\n\r\nThe following datastores have redundancy issue (some path(s) still active) \r\n" + ds +
                    "\r\nPath " + string.Join("\r\nPath ", redundensyDownMesageDict[ds]) +
                    "\r\nPath " + string.Join("\r\nPath ", redundensyActiveMessageDict[ds]));
            return message.ToString();
        }

        /// <summary>
        /// Each path key loses its text up to and including the first comma and its "DS:"+ds part,
        /// and gets pathEnd appended. Example: "vmhba1,p1DS:ds1" with " is dead" gives "p1 is
        /// dead". The per-datastore set drops identical messages.
        /// </summary>
        private static void GetDsPerPath(Dictionary<string, HashSet<string>> newDownState, string ds,
            Dictionary<string, HashSet<string>> redundensyDownMesageDict, string pathEnd)
        {
            var hbas = newDownState[ds]
                .Select(hba => new {hba, hbaname = hba.Substring(0, hba.IndexOf(",", StringComparison.InvariantCultureIgnoreCase))})
                .Select(a => a.hba.Replace(a.hbaname + ",", ""));
            foreach (var hba1 in hbas)
            {
                var message = hba1.Replace("DS:" + ds, "") + pathEnd;
                HashSet<string> down;
                if (redundensyDownMesageDict.TryGetValue(ds, out down))
                {
                    down.Add(message);
                }
                else
                {
                    down = new HashSet<string> { message };
                    redundensyDownMesageDict[ds] = down;
                }
            }
        }

        /// <summary>
        /// With no front end, nothing is posted and only a trace is written. Redundancy and down
        /// share one event id and differ only in severity: warning versus error. Up and notassigned
        /// keep severity normal, and their messages leave out the datastore text.
        /// </summary>
        private void PostStateEvent(string downState, BaseFE frontEnd, HealthState state)
        {
            if (frontEnd == null)
            {
                NTrace.post((int)Trace.info, TID, $"PostEvent: generating events skip, frontEnd is null");
                return;
            }
            var ESxHostStorageEvent = new VirtualCenterEvent
            {
                hostName = _instName,
                severity = "normal",
                group = "ESXHostStorage"
            };

            switch (state)
            {
                case HealthState.redundancy:
                    ESxHostStorageEvent.eventId = "SV135";
                    ESxHostStorageEvent.eventMsg = "Storage connectivity issue for host " + _instName + "." + downState;
                    ESxHostStorageEvent.severity = "warning";
                    break;
                case HealthState.down:
                    ESxHostStorageEvent.eventId = "SV135";
                    ESxHostStorageEvent.eventMsg = "Storage connectivity issue for host " + _instName + "." + downState;
                    ESxHostStorageEvent.severity = "error";
                    break;
                case HealthState.up:
                    ESxHostStorageEvent.eventId = "SV136";
                    ESxHostStorageEvent.eventMsg = "All VMHBA storage paths are connected for host " + _instName;
                    break;
                case HealthState.notassigned:
                    ESxHostStorageEvent.eventId = "SV137";
                    ESxHostStorageEvent.eventMsg = "Storage connectivity state for host " + _instName + " is unknown";
                    break;
            }
            frontEnd.externalEventVC(ESxHostStorageEvent);
        }
    }
}
