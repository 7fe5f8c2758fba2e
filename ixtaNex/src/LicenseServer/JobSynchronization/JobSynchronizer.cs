/*
 * Runs one synchronization pass. It builds three data storages, then for each one sends the items
 * of its old ^ new set to the synchronization visitor and the items of its new + old set to the
 * update visitor. Storages are handled in the order they are built, hosts first. Within each
 * storage, the differences are handled before the common data.
 */
using ixtaNex.SynchronizationFramework;
using System.Collections;
using System.Collections.Generic;
using LandaRia;

namespace ixtaNex.LicenseServer.JobSynchronization
{
    public static class JobSynchronizer
    {
        public static void Run(Hashtable fullTargets, Job[] jobs, SynchronizationVisitor synchronizationVisitor, SynchronizationVisitor updateVisitor)
        {
            IList<JobDataStorage> storages = GetStorageList(fullTargets, jobs);

            foreach (JobDataStorage storage in storages)
            {
                Set differences = GetDataDifference(storage);
                // A set whose Capacity is zero is not handed to any visitor.
                if (differences.Capacity > 0)
                {
                    ProcessSynchronization(differences, synchronizationVisitor);
                }

                Set commonData = GetCommonData(storage);
                if (commonData.Capacity > 0)
                {
                    ProcessSynchronization(commonData, updateVisitor);
                }
            }
        }

        private static Set GetDataDifference(JobDataStorage dataStorage)
        {
            return dataStorage.OldSet ^ dataStorage.NewSet;
        }

        private static Set GetCommonData(JobDataStorage dataStorage)
        {
            return dataStorage.NewSet + dataStorage.OldSet;
        }

        private static void ProcessSynchronization(Set differences, SynchronizationVisitor synchronizationVisitor)
        {
            foreach (ISynchronizable syncItem in differences)
            {
                // Each item receives the visitor through its own Accept.
                syncItem.Accept(synchronizationVisitor);
            }
        }

        private static IList<JobDataStorage> GetStorageList(Hashtable fullTargets, Job[] jobs)
        {
            IList<JobDataStorage> storageList = new List<JobDataStorage>();

            // All three storages read the same targets and jobs, and the order they are added here
            // sets the processing order in Run.
            storageList.Add(new HostsDataStorage(fullTargets, jobs));
            storageList.Add(new ClusterObjectDataStorage(fullTargets, jobs));
            storageList.Add(new EsxObjectsDataStorage(fullTargets, jobs));

            return storageList;
        }
    }
}
