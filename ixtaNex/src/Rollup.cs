/*
 * Builds hourly, daily and weekly summaries from a stream of interval statistics snapshots. Each
 * snapshot enters at the interval level through addInstance, and each level keeps a group of
 * snapshots that share one time key. When a snapshot with a new key arrives, rollupStats merges
 * the group into one snapshot, which is stored as the next level's result and fed into that level
 * in turn, so one call can cascade up to the weekly result. rollupStats groups every per-entity
 * table by EntityID and hands each group to rollupCommonStats. That method merges objects of one
 * type field by field through reflection, using a per-field rule looked up from the shared
 * Dictionary. Callers read the latest merged snapshot for a level with getRollup; all state lives
 * in the instance and no locks are taken.
 */
using System.Collections;
using System;
using System.Reflection;

namespace ixtaNex
{
    public class Rollup {
        private const string TID = "ROLUP";
        /// <summary>
        /// Operating times, don't change
        /// </summary>
        public const int INTERVAL = 0;
        /// <summary>
        /// The level constants double as array indices: _rollups and _time are indexed by INTERVAL
        /// through DAILY, _results by HOURLY through WEEKLY, and addInstance moves to the next
        /// level by adding one, so the values must stay 0 to 3 in this order.
        /// </summary>
        public const int HOURLY = 1;
        public const int DAILY = 2;
        public const int WEEKLY = 3;
        /// <summary>
        /// The last rollup granularity.
        /// </summary>
        public const int LAST_ROLLUP = WEEKLY;

        /// <summary>
        /// Array of lists of items that need to be rolled up,
        /// one list per granularity.
        /// </summary>
        private ArrayList[] _rollups;

        /// <summary>
        /// Rollup results, one per granularity.  StatsCollection objects
        /// here are only being used to store the datapoints for an
        /// object.
        /// </summary>
        private VMwareStatsCollection[] _results;


        /// <summary>
        /// The granularity of rollup times need to be extracted from 
        /// the date/timesamp field.
        /// </summary>
        private int[] _time;

        /// <summary>
        /// Only levels 0 to 2 accumulate groups, so _rollups and _time have three slots, while
        /// _results has four because a merge at level n is stored at n+1; a _time of -1 marks no
        /// key yet, though addInstance tests the list for null instead.
        /// </summary>
        public Rollup() {
            _rollups = new ArrayList[3];
            _results = new VMwareStatsCollection[4];
            _time = new int[3];
            for(int i = 0; i<3; i++) {
                _rollups[i] = null;
                _results[i] = null;
                _time[i] = -1;
            }
            _results[WEEKLY] = null; // only need to save weekly rollup result, below the lowest level not needed
        }
        /// <summary>
        /// Feeds one interval snapshot in at level 0 and returns true when that snapshot closed the
        /// current interval group, so an hourly result was just produced; it returns false while
        /// the snapshot only extends the group.
        /// </summary>
        public bool addInstance(VMwareStatsCollection nextStats) {
            return addInstance(0, nextStats);
        }

        /// <summary>
        /// Returns the most recent merged snapshot for a level, or null before the first merge
        /// there; each result stays until the next merge at the same level replaces it, so after
        /// the first hour change getRollup(HOURLY) returns that hour's merge.
        /// </summary>
        public VMwareStatsCollection getRollup(int unit) {
            if (unit >= _results.Length) return null;
            return _results[unit];

        }


        /// <summary>
        /// Called internally only, level 0 for VMwareStatsCollection passed in.
        /// </summary>
        /// <param name="unit"></param>
        /// <param name="nextStats"></param>
        /// <returns></returns>
        private bool addInstance(int unit, VMwareStatsCollection nextStats) {
            // WEEKLY has no group and no key, so a weekly result cascaded from the daily level
            // ends here after being stored in _results[WEEKLY].
            if (unit >= Rollup.WEEKLY) return false;
            string mstring = nextStats.sample.ToString();
            NTrace.post(3, TID, "addInstance [" + Rollup.unitName(unit) + "] Sample: " + mstring);
            // An empty level takes the snapshot as the first member of a new group and records its
            // time key; nothing is merged yet.
            if (_rollups[unit] == null) {  // no entries yet
                NTrace.post(4, TID, "[" + Rollup.unitName(unit) + "] First Entry");
                _time[unit] = getTime(unit, nextStats);
                _rollups[unit] = new ArrayList();
                _rollups[unit].Add(nextStats);
                return false;
            }
            // we have entries, check time to see if rollup needed
            int newtime = getTime(unit, nextStats);
            NTrace.post(4, TID, "[" + Rollup.unitName(unit) + "] Time check, " + _time[unit] + " vs. " + newtime + " @ " + mstring);
            // Equal keys mean the snapshot falls in the same hour, day or week as the group, so it
            // is only added.
            if (_time[unit] == newtime) {// no change, keep accumulating
                _rollups[unit].Add(nextStats);
                return false;
            }
            else {
                // roll up occurring when we encounter a time change
                NTrace.post(3, TID, "Rollup occurring, unit="+Rollup.unitName(unit) + ", count=" + _rollups[unit].Count );

                // With interval snapshots at 10:05, 10:10 and 10:15 grouped under key 10, a
                // snapshot at 11:00 has key 11, so the three are merged into one hourly snapshot
                // here.
                VMwareStatsCollection result = rollupStats(_rollups[unit]);
                NTrace.post(3, TID, "[" + Rollup.unitName(unit+1) + "] Result posted");
                _results[unit+1] = result; //save roll up result for output, if needed
                // The group is cleared before the re-entry so that the recursive call sees a null
                // list and starts the next group with the snapshot that caused the merge, such as
                // the 11:00 one; reversing these steps would add it to the old group.
                _rollups[unit] = null; // don't need it anymore, starting anew...
                addInstance(unit, nextStats); // include current stat next round...
                NTrace.post(3, TID, "Cascade Rollup occurring, to unit=" + Rollup.unitName(unit+1) );
                // The merged snapshot enters the next level, whose own key check may merge again;
                // since rollupStats copies the last member's sample, the hourly result carries
                // 10:15 and is keyed by that day, and a day change there produces a daily result,
                // and so on up to WEEKLY.
                addInstance(unit+1, result); // cascade impact...
                return true;
            }
        }

        /// <summary>
        /// Merges one group into a new snapshot: interval values are summed, vem and sample come
        /// from the last member, and each per-entity table is rebuilt by collecting all members'
        /// objects under their EntityID and merging each collection. An entity that appears in only
        /// some members is merged from just those members.
        /// </summary>
        private VMwareStatsCollection rollupStats(ArrayList rollups) {
            VMwareStatsCollection result = new VMwareStatsCollection();
            ArrayList list;
            Hashtable sublists;

            // lists that may be empty
            list = new ArrayList();
            foreach(VMwareStatsCollection v in rollups) {
                // sum interval's in each object
                result.interval += v.interval;
                result.vem = v.vem;
                result.sample = v.sample;
                if (v.cluster != null)
                    list.Add(v.cluster);
            }
            // Clusters are merged as one list with no EntityID grouping, so all members' non-null
            // clusters form a single merged cluster, and the result keeps no cluster when no
            // member had one.
            if (list.Count > 0)
                result.cluster = (VMwareCluster)rollupCommonStats(list);

            sublists = new Hashtable();
            foreach(VMwareStatsCollection v in rollups) {
                if (v.resourcePool != null) {
                    foreach(VMwareResourcePool o in v.resourcePool.Values) {
                        if (!sublists.ContainsKey(o.EntityID))
                            sublists[o.EntityID] = new ArrayList();
                        ((ArrayList)sublists[o.EntityID]).Add(o);
                    }
                }
            }
            // Like cluster, resourcePool stays unset unless at least one member had a pool table.
            if (sublists.Count > 0)
               result.resourcePool = (Hashtable)rollupCommonStats(sublists); // different methods for generic Hashtables vs. specific Hashtable...


            // these lists always have entries, but the value lists may be empty...
            sublists = new Hashtable();
            foreach(VMwareStatsCollection v in rollups) {
                foreach(VMwareHostProperties o in v.hostProps.Values) {
                    if (!sublists.ContainsKey(o.EntityID))
                        sublists[o.EntityID] = new ArrayList();
                    ((ArrayList)sublists[o.EntityID]).Add(o);
                    }
                }
            // These tables are assigned even when no member had entries, giving an empty
            // Hashtable; each member's table is read through Values without a null check, so every
            // member must carry them.
            result.hostProps = rollupCommonStats(sublists); // different methods for generic Hashtables vs. specific Hashtable...

            sublists = new Hashtable();
            foreach(VMwareStatsCollection v in rollups) {
                foreach(VMwareHostStats o in v.hostStats.Values) {
                    if (!sublists.ContainsKey(o.EntityID))
                        sublists[o.EntityID] = new ArrayList();
                    ((ArrayList)sublists[o.EntityID]).Add(o);
                }
            }
            result.hostStats = rollupCommonStats(sublists); // different methods for generic Hashtables vs. specific Hashtable...

            sublists = new Hashtable();
            foreach(VMwareStatsCollection v in rollups) {
                foreach(VMwareHostDiskStats o in v.hostDisks.Values) {
                    if (!sublists.ContainsKey(o.EntityID))
                        sublists[o.EntityID] = new ArrayList();
                    ((ArrayList)sublists[o.EntityID]).Add(o);
                }
            }
            result.hostDisks = rollupCommonStats(sublists); // different methods for generic Hashtables vs. specific Hashtable...

            sublists = new Hashtable();
            foreach(VMwareStatsCollection v in rollups) {
                foreach(VMwareHostNetStats o in v.hostNets.Values) {
                    if (!sublists.ContainsKey(o.EntityID))
                        sublists[o.EntityID] = new ArrayList();
                    ((ArrayList)sublists[o.EntityID]).Add(o);
                    }
                }
            result.hostNets = rollupCommonStats(sublists); // different methods for generic Hashtables vs. specific Hashtable...

            sublists = new Hashtable();
            foreach (VMwareStatsCollection v in rollups) {
                foreach (VMwareDatastoreStats o in v.hostDSS.Values) {
                    if (!sublists.ContainsKey(o.EntityID))
                        sublists[o.EntityID] = new ArrayList();
                    ((ArrayList)sublists[o.EntityID]).Add(o);
                }
            }
            result.hostDSS = rollupCommonStats(sublists); // different methods for generic Hashtables vs. specific Hashtable...

            sublists = new Hashtable();
            foreach(VMwareStatsCollection v in rollups) {
                foreach(VMwareSensorStats o in v.sensorStats.Values) {
                    if (!sublists.ContainsKey(o.EntityID))
                        sublists[o.EntityID] = new ArrayList();
                    ((ArrayList)sublists[o.EntityID]).Add(o);
                    }
                }
            result.sensorStats = rollupCommonStats(sublists); // different methods for generic Hashtables vs. specific Hashtable...

            sublists = new Hashtable();
            foreach(VMwareStatsCollection v in rollups) {
                foreach(VMwareVMProperties o in v.vmProps.Values) {
                    if (!sublists.ContainsKey(o.EntityID))
                        sublists[o.EntityID] = new ArrayList();
                    ((ArrayList)sublists[o.EntityID]).Add(o);
                    }
                }
            result.vmProps = rollupCommonStats(sublists); // different methods for generic Hashtables vs. specific Hashtable...

            sublists = new Hashtable();
            foreach(VMwareStatsCollection v in rollups) {
                foreach(VMwareVMStats o in v.vmStats.Values) {
                    if (!sublists.ContainsKey(o.EntityID))
                        sublists[o.EntityID] = new ArrayList();
                    ((ArrayList)sublists[o.EntityID]).Add(o);
                    }
                }
            result.vmStats = rollupCommonStats(sublists); // different methods for generic Hashtables vs. specific Hashtable...

            sublists = new Hashtable();
            foreach(VMwareStatsCollection v in rollups) {
                foreach(VMwareVMDiskProperties o in v.vmDiskProps.Values) {
                    if (!sublists.ContainsKey(o.EntityID))
                        sublists[o.EntityID] = new ArrayList();
                    ((ArrayList)sublists[o.EntityID]).Add(o);
                    }
                }
            result.vmDiskProps = rollupCommonStats(sublists); // different methods for generic Hashtables vs. specific Hashtable...

            sublists = new Hashtable();
            foreach(VMwareStatsCollection v in rollups) {
                foreach(VMwareVMDiskStats o in v.vmDisks.Values) {
                    if (!sublists.ContainsKey(o.EntityID))
                        sublists[o.EntityID] = new ArrayList();
                    ((ArrayList)sublists[o.EntityID]).Add(o);
                    }
                }
            result.vmDisks = rollupCommonStats(sublists); // different methods for generic Hashtables vs. specific Hashtable...

            sublists = new Hashtable();
            foreach(VMwareStatsCollection v in rollups) {
                foreach(VMwareVMNetStats o in v.vmNets.Values) {
                    if (!sublists.ContainsKey(o.EntityID))
                        sublists[o.EntityID] = new ArrayList();
                    ((ArrayList)sublists[o.EntityID]).Add(o);
                    }
                }
            result.vmNets = rollupCommonStats(sublists); // different methods for generic Hashtables vs. specific Hashtable...

            sublists = new Hashtable();
            foreach (VMwareStatsCollection v in rollups) {
                foreach (VMwareDatastoreVmStats o in v.datastoreVmStats.Values) {
                    if (!sublists.ContainsKey(o.EntityID))
                        sublists[o.EntityID] = new ArrayList();
                    ((ArrayList)sublists[o.EntityID]).Add(o);
                    }
                }
            result.datastoreVmStats = rollupCommonStats(sublists); // different methods for generic Hashtables vs. specific Hashtable...

            return result;
        }

        /// <summary>
        /// Merges each per-entity list and re-keys the outcome by the merged object's EntityID, one
        /// entry per entity; for example, lists of two and one objects give two entries, one a new
        /// merged object and one the original single object.
        /// </summary>
        private Hashtable rollupCommonStats(Hashtable tbl) {
            Hashtable retval = new Hashtable();
            foreach(ArrayList l in tbl.Values) {
                MetricClass v = rollupCommonStats(l);
                retval[v.EntityID] = v;
            }
            return retval;
        }

        private MetricClass rollupCommonStats(ArrayList list) {
            if (list.Count == 1)
                return (MetricClass)list[0];
            // The merged object has the runtime type of the first member and is made through its
            // parameterless constructor; any field not set below keeps the value that constructor
            // gives it.
            Type t = list[0].GetType();
            MetricClass retval = (MetricClass) Activator.CreateInstance(t);
            Dictionary rollupInfo = Dictionary.getInstance();

            // get all instance fields for the list element by class
            FieldInfo[] fis = t.GetFields();
            foreach(FieldInfo fi in fis) {
                // The rule key drops the first six characters, the length of the VMware prefix,
                // and appends the field name; for a type named VMwareHostStats and a field cpu
                // this asks for HostStats.cpu.
                string classname = t.Name.Substring("VMware".Length);
                string rollupMethod = rollupInfo.getRollup(classname+"."+fi.Name);
                string fieldname = fi.Name;
                // lastvalue takes the field from the final member, which is the last snapshot to
                // arrive; the numeric rules below handle only Int32, Double and Int64 fields, so a
                // field of another type, or any other rule string, leaves the field unset.
                if (rollupMethod == "lastvalue") {
                    setField(retval, fieldname, getField(list[list.Count-1], fieldname));
                }
                else if (rollupMethod == "summation") {
                    if (fi.FieldType.FullName == "System.Int32") {
                        int sum = 0;
                        for(int i = 0; i < list.Count; i++) 
                            sum += (int)getField(list[i], fieldname);
                        setField(retval, fieldname, sum);
                    }
                    else if (fi.FieldType.FullName == "System.Double") {
                        double sum = 0;
                        for(int i = 0; i < list.Count; i++) 
                            sum += (double)getField(list[i], fieldname);
                        setField(retval, fieldname, sum);
                    }
                    else if (fi.FieldType.FullName == "System.Int64") {
                        long sum = 0;
                        for(int i = 0; i < list.Count; i++) 
                            sum += (long)getField(list[i], fieldname);
                        setField(retval, fieldname, sum);
                    }
                }
                else if (rollupMethod == "average") {
                    // Integer averages truncate: Int32 values 3 and 4 sum to 7 and give 7 / 2 = 3,
                    // while the same Double values give 3.5.
                    if (fi.FieldType.FullName == "System.Int32") {
                        int sum = 0;
                        for(int i = 0; i < list.Count; i++) 
                            sum += (int)getField(list[i], fieldname);
                        setField(retval, fieldname, sum / list.Count);
                    }
                    else if (fi.FieldType.FullName == "System.Double") {
                        double sum = 0;
                        for(int i = 0; i < list.Count; i++) 
                            sum += (double)getField(list[i], fieldname);
                        setField(retval, fieldname, sum / (double)list.Count);
                    }
                    else if (fi.FieldType.FullName == "System.Int64") {
                        long sum = 0;
                        for(int i = 0; i < list.Count; i++) 
                            sum += (long)getField(list[i], fieldname);
                        setField(retval, fieldname, sum/list.Count);
                    }
                }
                else if (rollupMethod == "maximum") {
                    if (fi.FieldType.FullName == "System.Int32") {
                        // Maximum starts from the first member and replaces it only with a
                        // strictly larger value, so for Int32 values 4, 9 and 2 it returns 9.
                        int max = (int)getField(list[0], fieldname);
                        for(int i = 1; i < list.Count; i++) {
                            int next = (int)getField(list[i], fieldname);
                            if (next > max)
                                max = next;
                            }
                        setField(retval, fieldname, max);
                    }
                    else if (fi.FieldType.FullName == "System.Double") {
                        // For a double this keeps the largest value. For example, 1.0 and 5.0
                        // give 5.0.
                        double max = (double)getField(list[0], fieldname);
                        for(int i = 1; i < list.Count; i++) {
                            double next = (double)getField(list[i], fieldname);
                            if (next > max)
                                max = next;
                            }
                        setField(retval, fieldname, max);
                    }
                    else if (fi.FieldType.FullName == "System.Int64") {
                        long max = (long)getField(list[0], fieldname);
                        for(int i = 1; i < list.Count; i++) {
                            long next = (long)getField(list[i], fieldname);
                            if (next > max)
                                max = next;
                            }
                        setField(retval, fieldname, max);
                    }
                }
                else if (rollupMethod == "minimum") {
                    if (fi.FieldType.FullName == "System.Int32") {
                        // Minimum works the same way with the comparison reversed, so 4, 9 and 2
                        // give 2.
                        int min = (int)getField(list[0], fieldname);
                        for(int i = 1; i < list.Count; i++) {
                            int next = (int)getField(list[i], fieldname);
                            if (next < min)
                                min = next;
                            }
                        setField(retval, fieldname, min);
                    }
                    else if (fi.FieldType.FullName == "System.Double") {
                        // For a double this keeps the smallest value, in the
                        // same way as the maximum branch above.
                        double min = (double)getField(list[0], fieldname);
                        for(int i = 1; i < list.Count; i++) {
                            double next = (double)getField(list[i], fieldname);
                            if (next < min)
                                min = next;
                            }
                        setField(retval, fieldname, min);
                    }
                    else if (fi.FieldType.FullName == "System.Int64") {
                        long min = (long)getField(list[0], fieldname);
                        for(int i = 1; i < list.Count; i++) {
                            long next = (long)getField(list[i], fieldname);
                            if (next < min)
                                min = next;
                            }
                        setField(retval, fieldname, min);
                    }
                }
            }

            return retval;
        }

        /// <summary>
        /// Returns the key that groups snapshots at a level: the hour, 0 to 23, for INTERVAL; the
        /// day of the month, 1 to 31, for HOURLY; and a week index for DAILY; any other level gives
        /// 0.
        /// </summary>
        private int getTime(int unit, VMwareStatsCollection nextStats) {
            
            switch(unit) {
            case INTERVAL:
                return nextStats.sample.Hour;
            case HOURLY:
                return nextStats.sample.Day;
            case DAILY:
                // Jan 1 always gets index 0, because DayOfYear - 1 is 0 and a weekday adds at most
                // 6, while Dec 31 gets 52 or 53, so the key changes at the start of a year even in
                // mid-week.
                DateTime day0 = new DateTime(nextStats.sample.Year, 1, 1);
                // The week number is counted from Jan 1 shifted by its weekday. For example, if
                // Jan 1 is a Wednesday (3), day 5 gives (5-1+3)/7 = 1 and day 4 gives 0, so a new
                // week starts on Sunday.
                return (nextStats.sample.DayOfYear - 1 + (int)day0.DayOfWeek) / 7;
            }
            return 0;
        }

        /// <summary>
        /// A name the type lacks, or a value the field's type cannot hold, throws inside the try
        /// and is only logged as RU100, leaving the field as it was so the merge goes on.
        /// </summary>
        private  void setField(object o, string fieldName, object value) {
            try {
                Type t = o.GetType();
                FieldInfo fi = t.GetField(fieldName);
                fi.SetValue(o, value);
            } catch(Exception) {
                NTrace.error("RU100", TID, "Unknown field: '" + fieldName + "'");
            }
        }

        /// <summary>
        /// Unlike setField, nothing here is caught, so a failure reading any member's field ends
        /// the whole merge with an exception.
        /// </summary>
        private  object getField(object o, string fieldName) {
            Type t = o.GetType();
            FieldInfo fi = t.GetField(fieldName);
            return fi.GetValue(o);
        }

        /// <summary>
        /// Gives the trace label for a level; addInstance also passes unit+1, so Weekly appears
        /// when a daily group is merged, and values outside 0 to 3 give Unknown with the number.
        /// </summary>
        public static string unitName(int unit) {
            switch(unit) {
            case Rollup.INTERVAL:
                return "Interval";
            case Rollup.HOURLY:
                return "Hourly";
            case Rollup.DAILY:
                return "Daily";
            case Rollup.WEEKLY:
                return "Weekly";
            default:
                return "Unknown(" + unit + ")";
            }
        }
    }
}
