/*
 * Tracks which hosts have asked for a licence and how many sockets each was granted, taking
 * sockets from the attached License with Pop and returning them with Push. m_requested holds every
 * host that asked, whether or not it was granted. m_granted holds only the hosts that received
 * sockets, so the hosts in the first but not the second are waiting. All changes to both
 * collections and to the licence happen under m_lock. Attaching a licence clears both, so
 * CreateEntry must be called again for each host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyleno.EMS.Core.HealthManagement;
using Cyleno.EMS.Core.Licensing;

namespace Cyleno.EMS.Core
{
    /// <summary>
    /// Grants the sockets of the attached licence to monitored hosts, first come first served;
    /// a host that gets no sockets stays waiting and counts toward the sockets required.
    /// </summary>
    internal sealed class LicenseMap : ILicenseMap
    {
        private readonly object m_lock = new object();
        private readonly Dictionary<ISocketBasedLicensedObject, int> m_granted = new Dictionary<ISocketBasedLicensedObject, int>();
        private readonly HashSet<ISocketBasedLicensedObject> m_requested = new HashSet<ISocketBasedLicensedObject>();
        private License m_license;

        public IHealthReporter HealthReporter { get; set; }

        public bool IsLicenseAttached
        {
            get { return m_license != null; }
        }

        /// <summary>
        /// Gives the granted sockets back to the previous licence and forgets every entry; the
        /// hosts are mapped again afterwards.
        /// </summary>
        public void AttachLicense(License license)
        {
            lock (m_lock)
            {
                // Sockets are returned only to a licence that is still live; a disposed licence is
                // dropped without getting its counts back.
                if (m_license != null && !m_license.Disposed)
                {
                    foreach (var sockets in m_granted.Values)
                        m_license.Push(sockets);
                }
                m_granted.Clear();
                m_requested.Clear();
                m_license = license;
            }
        }

        public bool CreateEntry(ISocketBasedLicensedObject host)
        {
            lock (m_lock)
            {
                // The host is recorded before any check, so a host refused below still counts
                // toward EvaluateHealthState's required sum and its exceeded test.
                m_requested.Add(host);
                // A host that was already granted keeps its old count and takes no more sockets,
                // so calling this again for it changes nothing.
                if (m_granted.ContainsKey(host))
                    return true;
                if (m_license == null)
                    return false;

                // A negative socket count is treated as 0, so such a host asks Pop for nothing.
                int sockets = Math.Max(host.Sockets, 0);
                bool granted;
                try
                {
                    granted = m_license.Pop(sockets);
                }
                catch (LicenseException)
                {
                    // A licence error counts as a refusal, and the host stays requested but
                    // ungranted.
                    granted = false;
                }
                if (granted)
                    m_granted.Add(host, sockets);
                return granted;
            }
        }

        public bool RemoveEntry(ISocketBasedLicensedObject host)
        {
            lock (m_lock)
            {
                // The result tells whether the host had asked, not whether it held sockets.
                bool known = m_requested.Remove(host);
                int sockets;
                if (m_granted.TryGetValue(host, out sockets))
                {
                    m_granted.Remove(host);
                    m_license.Push(sockets);
                }
                return known;
            }
        }

        public bool CheckLicenseGranted(ISocketBasedLicensedObject host)
        {
            lock (m_lock)
            {
                return m_granted.ContainsKey(host);
            }
        }

        public bool CheckLicenseExpiration()
        {
            return m_license == null || m_license.Expired;
        }

        /// <summary>
        /// Asks again for the host's current number of sockets.
        /// </summary>
        public void UpdateStatus(ISocketBasedLicensedObject host)
        {
            lock (m_lock)
            {
                int sockets;
                // Nothing changes while the granted count still matches the host's current
                // sockets. For example, if 2 sockets were granted and the host now reports 4, the
                // 2 are pushed back and 4 are popped; if the licence cannot give 4, the host ends
                // up waiting with none granted.
                if (m_granted.TryGetValue(host, out sockets) && sockets == Math.Max(host.Sockets, 0))
                    return;
                // A lock is reentrant for the thread that holds it, so RemoveEntry and CreateEntry
                // take m_lock again here without blocking, and other threads see the swap as a
                // single step.
                RemoveEntry(host);
                CreateEntry(host);
            }
        }

        public void RevokeLicense(ISocketBasedLicensedObject host)
        {
            RemoveEntry(host);
        }

        /// <summary>
        /// Reports the licence as expired (or missing), exceeded while hosts wait for sockets, or
        /// normal.
        /// </summary>
        public void EvaluateHealthState()
        {
            var reporter = HealthReporter;
            if (reporter == null)
                return;
            // An expired or missing licence raises only the expired alert, and the socket figures
            // are not reported.
            if (CheckLicenseExpiration())
            {
                reporter.GenerateAlert<LicenceExpiredAlert>("License");
                return;
            }

            int licensed, allocated, required;
            bool exceeded;
            lock (m_lock)
            {
                licensed = m_license.vSphereCpuNumber;
                allocated = m_license.SocketsInUse;
                // Every host that asked counts, granted or not, with negative counts taken as 0;
                // hosts reporting 2, 4 and -1 sockets give 6.
                required = m_requested.Sum(h => Math.Max(h.Sockets, 0));
                // The licence is exceeded whenever at least one host asked and holds no grant,
                // whatever the socket totals are.
                exceeded = m_requested.Count > m_granted.Count;
            }
            if (exceeded)
            {
                reporter.GenerateAlert<LicenceHealthSocketsExceededAlert>("License", a =>
                {
                    a.LicSocketsNumber = licensed;
                    a.LicSocketsAllocated = allocated;
                    a.SocketsRequired = required;
                });
            }
            else
            {
                reporter.GenerateAlert<LicenceHealthNormallAlert>("License", a =>
                {
                    a.LicSocketsNumber = licensed;
                    a.LicSocketsAllocated = allocated;
                });
            }
        }
    }
}
