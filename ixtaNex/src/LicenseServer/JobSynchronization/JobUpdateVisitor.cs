/*
 * Updates stored settings for every item it visits, whatever the item's side. Each Visit catches
 * and logs its own exceptions, so one failure does not stop the caller's loop. Messages share the
 * "JobUpdate" trace tag with the synchronization visitor.
 */
using ixtaNex.SynchronizationFramework;
using System;

namespace ixtaNex.LicenseServer.JobSynchronization
{
    public class JobUpdateVisitor : SynchronizationVisitor
    {
        #region SynchronizationVisitor's members

        public void Visit(HostSyncroItem hostSyncroItem)
        {
            try
            {
                Log("Updating target: {0}:{1}", hostSyncroItem.HostName, hostSyncroItem.Port);
                // Uses Host and LicensedHosts, so the item must come from the full constructor.
                SettingsManagementHelper.UpdateHost(hostSyncroItem.Host, hostSyncroItem.LicensedHosts);
            }
            catch (Exception ex)
            {
                Log("Error occurred while {0} target updating: {1}", hostSyncroItem.HostName, ex.ToString());
            }
        }

        public void Visit(EsxObjectSyncroItem esxObjectSyncroItem)
        {
            try
            {
                Log("Updating EsxObject target: {0}:{1}, {2}.", esxObjectSyncroItem.HostName, esxObjectSyncroItem.HostPort, esxObjectSyncroItem.EsxObjectPath);
                // The cluster name is passed along with the object, as it is on creation.
                SettingsManagementHelper.UpdateEsxObject(esxObjectSyncroItem.Host, esxObjectSyncroItem.EsxObject, esxObjectSyncroItem.ClusterName);
            }
            catch (Exception ex)
            {
                Log("Error occurred while EsxObject {0} target updating: {1}", esxObjectSyncroItem.EsxObjectPath, ex.ToString());
            }
        }

        public void Visit(ClusterObjectSyncroItem esxObjectSyncroItem)
        {
            try
            {
                Log("Updating ClusterObject target: {0}:{1}, {2}.", esxObjectSyncroItem.HostName, esxObjectSyncroItem.ClusterPort, esxObjectSyncroItem.ClusterName);
                // Unlike the ESX case, neither a cluster name nor the IsCluster flag is passed
                // here.
                SettingsManagementHelper.UpdateEsxObject(esxObjectSyncroItem.MonitoringHost, esxObjectSyncroItem.ClusterObject);
            }
            catch (Exception ex)
            {
                Log("Error occurred while ClusterObject {0} target updating: {1}", esxObjectSyncroItem.ClusterName, ex.ToString());
            }
        }

        #endregion SynchronizationVisitor's members

        /// <summary>
        /// string.Format throws when the placeholders outnumber the arguments, so each message must
        /// match what it is given. It writes at trace level 3.
        /// </summary>
        private void Log(string logMessage, params string[] paremeters)
        {
            NTrace.post(3, "JobUpdate", string.Format(logMessage, paremeters));
        }
    }
}
