/*
 * Decision rules that HbaStateReporter applies to per-datastore path maps, written as extension
 * methods on the previous global state. Each map goes from a datastore name to a set of path keys.
 * The checks index one map with the other's keys, so both must share the same key set or a
 * KeyNotFoundException is thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace zenleVan.SensorObserver
{
    public static class StateUtil
    {
        /// <summary>
        /// Holds only when the down map has no keys at all. Unlike the ByEntity variant, redundancy
        /// is not in the list, so leaving redundancy depends on CheckState.
        /// </summary>
        public static bool CheckResolveCondition(this HealthState globalState,
            Dictionary<string, HashSet<string>> newUpState, Dictionary<string, HashSet<string>> newDownState,
            Dictionary<string, HashSet<string>> oldUpState)
        {
            if (newDownState.Count == 0)
            {
                switch (globalState)
                {
                    case HealthState.unknown:
                    case HealthState.down:
                    case HealthState.notassigned:
                        return true;
                    default:
                        return CheckState(newUpState, oldUpState);
                }
            }

            return false;
        }

        /// <summary>
        /// Datastore keys with empty down sets do not block resolution. From unknown, down,
        /// notassigned or redundancy it resolves at once; from up or any other state, only when
        /// CheckState sees a new up path.
        /// </summary>
        public static bool CheckResolveConditionByEntity(this HealthState globalState,
            Dictionary<string, HashSet<string>> newUpState, Dictionary<string, HashSet<string>> newDownState,
            Dictionary<string, HashSet<string>> oldUpState)
        {
            if (newDownState.Keys.Any(ds => newDownState[ds].Count > 0))
            {
                return false;
            }
                
            switch (globalState)
            {
                case HealthState.unknown:
                case HealthState.down:
                case HealthState.notassigned:
                case HealthState.redundancy:
                    return true;
                default:
                    return CheckState(newUpState, oldUpState);
            }
        }

        /// <summary>
        /// globalState is not read. Example: ds1 up {a}/down {b} and ds2 up {}/down {c} gives
        /// false, so the caller falls through to CheckRedState.
        /// </summary>
        public static bool CheckRedundensyState(this HealthState globalState, Dictionary<string, HashSet<string>> newUpState,
            Dictionary<string, HashSet<string>> newDownState)
        {
            return newUpState.Keys.Any(key => newUpState[key].Count > 0 && newDownState[key].Count > 0)
                   && !newUpState.Keys.Any(key => newUpState[key].Count == 0 && newDownState[key].Count > 0);
        }

        public static bool CheckRedState(this HealthState globalState, Dictionary<string, HashSet<string>> newDownState)
        {
            return newDownState.Keys.Any(ds => newDownState[ds].Count > 0);
        }

        /// <summary>
        /// True when there is no previous map, a datastore is new, or a datastore has a path that
        /// was not up before. Removed paths do not count, and an empty new map gives false.
        /// </summary>
        private static bool CheckState(Dictionary<string, HashSet<string>> newState, Dictionary<string, HashSet<string>> oldState)
        {
            if (oldState == null)
            {
                return true;
            }
                
            if (newState.Keys.Any(name => !oldState.Keys.Contains(name)))
            {
                return true;
            }
                
            return newState.Keys.Any(host => newState[host].Any(name => !oldState[host].Contains(name)));
        }
    }

    internal enum netType
    {
        DVS,
        VSW
    }
}
