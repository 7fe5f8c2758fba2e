/*
 * Maintains a list of PerfMon objects, one per PerfCollectionSpec, and samples all of them on a
 * timer that the constructor starts. It hands the live list to caller-supplied delegates, which
 * compute or post values. UpdateCollectionSpecs rebuilds the list when it receives a different
 * spec set or finds a broken monitor. m_pmLocker keeps a sampling tick from running during that
 * swap, and a tick that finds the lock taken is skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Cyleno.Virt.Extensions.HyperV.Modules
{
    public class PerfManager
    {
        private List<PerfMon> m_perfmons;
        private HashSet<PerfCollectionSpec> m_perfColSpecs;
        private object m_pmLocker;
        /// <summary>
        /// Milliseconds between samples; with frequency in seconds, each PerfMon keeps frequency *
        /// 1000 / sampleInterval samples, so 300 and 30000 give 10.
        /// </summary>
        private int m_sampleInterval;
        private int m_frequency;
        private Timer m_samplingTimer;
        private TimerCallback m_timerCallback;
        private ProcessPerfMonsDelegate m_procFunc;
        private string m_id;

        public delegate double ProcessPerfMonsDelegate(List<PerfMon> perfMons);
        public delegate void PostDataDelegate(List<PerfMon> perfMons, string id);

        public PerfManager(HashSet<PerfCollectionSpec> colSpecs, ProcessPerfMonsDelegate processPerfMons,
            int sampleInterval, int frequency, string id)
        {
            m_perfColSpecs = colSpecs;
            m_perfmons = new List<PerfMon>();
            m_procFunc = processPerfMons;
            m_sampleInterval = sampleInterval;
            m_frequency = frequency;
            m_id = id;
            m_pmLocker = new object();

            m_timerCallback = new TimerCallback(pingPerfMons);
            // The first tick is due one interval later, after fillPerfMons below has populated the
            // list.
            m_samplingTimer = new Timer(m_timerCallback, null, m_sampleInterval, m_sampleInterval);

            fillPerfMons();
        }

        public double GetValue()
        {
            // Passes the shared list itself, not a copy, and does so without taking m_pmLocker.
            return m_procFunc(m_perfmons);
        }

        public double GetValue(ProcessPerfMonsDelegate procFunc)
        {
            return procFunc(m_perfmons);
        }

        public void PostData(PostDataDelegate procFunc)
        {
            procFunc(m_perfmons, m_id);
        }

        public void UpdateCollectionSpecs(HashSet<PerfCollectionSpec> specs)
        {
            // Null or empty input leaves the current specs and monitors untouched.
            if ((specs != null) && (specs.Count > 0))
            {
               // SetEquals relies on PerfCollectionSpec value equality, so a set of the same
               // counters in any order counts as unchanged.
               if (!m_perfColSpecs.SetEquals(specs))
                {
                    // Copied so that later changes to the caller's set do not affect this manager.
                    m_perfColSpecs = new HashSet<PerfCollectionSpec>(specs);
                    this.fillPerfMons();
                }
                else
            {
                this.maintainPerfMonList();
            }
        }
        }

        public bool Broken
        {
            get
            {
                int cnt = 0;

                foreach (PerfMon pm in m_perfmons)
                {
                    if (pm.IsBroken)
                    {
                        cnt++;
                    }
                }

                // Reports true only when every monitor is broken, and also for an empty list,
                // since 0 is not less than 0; three monitors with two broken give false.
                if (cnt < m_perfmons.Count)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }

        public string ID
        {
            get { return m_id; }
        }

        private void maintainPerfMonList()
        {
            bool isBroken = false;
            PerfMon[] copyArr = m_perfmons.ToArray();

            foreach (PerfMon perfMon in copyArr)
            {
                if (perfMon.IsBroken)
                {
                    isBroken = true;
                    break;
                }
            }

            // A single broken monitor rebuilds every monitor, discarding the samples the healthy
            // ones had collected.
            if (isBroken)
            {
                this.fillPerfMons();
            }
        }

        private void fillPerfMons()
        {
            PerfCollectionSpec[] specsArr = m_perfColSpecs.ToArray();

            if (specsArr != null)
            {
                // PerfMons are built outside the lock and only the swap into m_perfmons is locked,
                // so sampling is held off only briefly.
                List<PerfMon> newPerfMons =
                    new List<PerfMon>(specsArr.Select(spec => new PerfMon(spec.CategoryName, spec.CounterName, spec.InstanceName,
                        m_sampleInterval, m_frequency)));

                lock (m_pmLocker)
                {
                    if (m_perfmons.Count > 0)
                    {
                        m_perfmons.Clear();
                    }

                    m_perfmons.AddRange(newPerfMons.ToArray());
                }
            }
        }

        private void pingPerfMons(Object o)
        {
            // Skips this round instead of waiting when a swap holds the lock.
            if (Monitor.TryEnter(m_pmLocker))
            {
                try
                {
                    PerfMon[] singleCopy = m_perfmons.ToArray();

                    if (singleCopy != null)
                    {
                        for (int i = 0; i < singleCopy.Length; i++)
                        {
                            singleCopy[i].OnSampleInterval();
                        }
                    }
                }
                finally
                {
                    Monitor.Exit(m_pmLocker);
                }
            }
        }
    }
}
