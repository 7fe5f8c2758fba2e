/*
 * Host-level synchronization storage in which each known target and each received job becomes one
 * HostSyncroItem identified by hostname and port. Items on the old side carry only that identity,
 * while items on the new side also hold the job's MonitoringHost and its licensed-host list.
 */
using ixtaNex.Collectors;
using ixtaNex.SynchronizationFramework;
using System.Collections;
using LandaRia;

namespace ixtaNex.LicenseServer.JobSynchronization
{
    public class HostsDataStorage : JobDataStorage
    {
        public HostsDataStorage(Hashtable targets, Job[] jobs)
            : base(targets, jobs) { }

        /// <summary>
        /// Gets old set
        /// </summary>
        /// <value> Old set </value>
        protected override ixtaNex.SynchronizationFramework.Set GetOldSet(Hashtable data)
        {
            ixtaNex.SynchronizationFramework.Set result = new ixtaNex.SynchronizationFramework.Set();
            foreach (string k in data.Keys)
            {
                FullTarget t = (FullTarget)data[k];
                // Old items are built from the target's hostname and port alone.
                result.Add(new HostSyncroItem(t.target.hostname, t.target.port));
            }

            return result;
        }

        /// <summary>
        /// Gets new set
        /// </summary>
        /// <value> New set </value>
        protected override ixtaNex.SynchronizationFramework.Set GetNewSet(Job[] data)
        {
            ixtaNex.SynchronizationFramework.Set result = new ixtaNex.SynchronizationFramework.Set();
            foreach (Job elem in data)
            {
                MonitoringHost modifieditemscollinspection = elem.MonitoringHosts;
                // Each job adds exactly one item, even when two jobs name the same host, and the
                // item carries the job's LicensedHosts array.
                result.Add(new HostSyncroItem(modifieditemscollinspection.Hostname, modifieditemscollinspection.ConnectionSpec.Port.ToString(),
                    modifieditemscollinspection, elem.LicensedHosts));
            }
            return result;
        }

    }
}
