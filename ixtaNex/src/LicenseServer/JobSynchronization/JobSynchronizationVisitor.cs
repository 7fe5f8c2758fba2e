/*
 * Applies changes to stored settings for three kinds of items. When an item's side is Old it
 * deletes the matching entry, and when the side is New it creates one; any other side does
 * nothing. Each Visit catches and logs every exception, so one failing item does not stop
 * JobSynchronizer from visiting the rest. Messages reach the trace through Log.
 */
using ixtaNex.SynchronizationFramework;
using System;

namespace ixtaNex.LicenseServer.JobSynchronization
{
    public class JobSynchronizationVisitor : SynchronizationVisitor
    {
        #region SynchronizationVisitor's members

        public void Visit(HostSyncroItem hostSyncroItem)
        {
            try
            {
                if (hostSyncroItem.ItemSide == SynchroItem.ItemSideEnum.Old)
                {
                    Log("Removing target: {0}:{1}", hostSyncroItem.HostName, hostSyncroItem.Port);
                    // Removal goes by host name only, and the port is only logged.
                    SettingsManagementHelper.DeleteHost(hostSyncroItem.HostName);
                }

                if (hostSyncroItem.ItemSide == SynchroItem.ItemSideEnum.New)
                {
                    Log("Adding target: {0}:{1}", hostSyncroItem.HostName, hostSyncroItem.Port);
                    // Creation needs Host and LicensedHosts, which the short constructor leaves
                    // null.
                    SettingsManagementHelper.CreateHost(hostSyncroItem.Host, hostSyncroItem.LicensedHosts);
                }
            }
            catch (Exception ex)
            {
                Log("Error occurred while {0} target adding/removing: {1}", hostSyncroItem.HostName, ex.ToString());
            }
        }

        public void Visit(EsxObjectSyncroItem esxObjectSyncroItem)
        {
            try
            {
                if (esxObjectSyncroItem.ItemSide == SynchroItem.ItemSideEnum.Old)
                {
                    Log("Removing nested object: {0}:{1}, Path: {2}", esxObjectSyncroItem.HostName, esxObjectSyncroItem.HostPort, esxObjectSyncroItem.EsxObjectPath);
                    // Removal is addressed by host name, cluster name and path, while creation
                    // uses the EsxObject and cluster name.
                    SettingsManagementHelper.DeleteEsxObject(esxObjectSyncroItem.HostName, esxObjectSyncroItem.ClusterName, esxObjectSyncroItem.EsxObjectPath);
                }

                if (esxObjectSyncroItem.ItemSide == SynchroItem.ItemSideEnum.New)
                {
                    Log("Adding nested object: {0}:{1}, Path: {2}", esxObjectSyncroItem.HostName, esxObjectSyncroItem.HostPort, esxObjectSyncroItem.EsxObjectPath);
                    SettingsManagementHelper.CreateEsxObject(esxObjectSyncroItem.Host, esxObjectSyncroItem.EsxObject, esxObjectSyncroItem.ClusterName);
                }
            }
            catch (Exception ex)
            {
                Log("Error occurred while nested {0} object adding/removing: {1}", esxObjectSyncroItem.EsxObjectPath, ex.ToString());
            }
        }

        public void Visit(ClusterObjectSyncroItem esxObjectSyncroItem)
        {
            try
            {
                if (esxObjectSyncroItem.ItemSide == SynchroItem.ItemSideEnum.Old)
                {
                    Log("Removing nested object: {0}:{1}, Path: {2}", esxObjectSyncroItem.HostName, esxObjectSyncroItem.ClusterPort, esxObjectSyncroItem.ClusterName);
                    // Cluster objects are removed by host name and cluster name alone, through the
                    // two-argument DeleteEsxObject.
                    SettingsManagementHelper.DeleteEsxObject(esxObjectSyncroItem.HostName, esxObjectSyncroItem.ClusterName);
                }

                if (esxObjectSyncroItem.ItemSide == SynchroItem.ItemSideEnum.New)
                {
                    Log("Adding nested object: {0}:{1}, Path: {2}", esxObjectSyncroItem.HostName, esxObjectSyncroItem.ClusterPort, esxObjectSyncroItem.ClusterName);
                    // IsCluster is passed on only at creation.
                    SettingsManagementHelper.CreateEsxObject(esxObjectSyncroItem.MonitoringHost, esxObjectSyncroItem.ClusterObject, esxObjectSyncroItem.IsCluster);
                }
            }
            catch (Exception ex)
            {
                // Unlike the other error messages, this one names the host rather than the object.
                Log("Error occurred while nested {0} object adding/removing: {1}", esxObjectSyncroItem.HostName, ex.ToString());
            }
        }

        #endregion SynchronizationVisitor's members

        /// <summary>
        /// Formats with string.Format, so each message's placeholders must match the arguments
        /// given. It writes at trace level 3 under "JobUpdate".
        /// </summary>
        private void Log(string logMessage, params string[] paremeters)
        {
            NTrace.post(3, "JobUpdate", string.Format(logMessage, paremeters));
        }
    }
}
