/*
 * Common base that fixes the job storages to a DataStorage whose old data is a target Hashtable
 * and whose new data is a Job array.
 */
using ixtaNex.SynchronizationFramework;
using System.Collections;
using LandaRia;

namespace ixtaNex.LicenseServer.JobSynchronization
{
    public abstract class JobDataStorage : DataStorage<Hashtable, Job[]>
    {
        public JobDataStorage(Hashtable targets, Job[] jobs)
            : base(targets, jobs) { }
    }
}
