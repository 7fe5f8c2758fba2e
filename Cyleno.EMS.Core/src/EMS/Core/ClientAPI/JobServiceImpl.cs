/*
 * Creates client API jobs and publishes them for remote access. CreateJob asks the process-wide
 * unique number generator for a number, then builds a per-job working directory path and a
 * session-scoped UUID from it, and initializes a new job with both. ActivateAndRun must then be
 * called to register that job under its UUID and start it.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Remoting;
using System.Text;
using Cyleno.EMS.ClientAPI;
using Cyleno.EMS.Common.Logging;

namespace Cyleno.EMS.Core.ClientAPI
{
	using IJobServiceBase = IJobService;

	internal class JobServiceImpl : IJobServiceBase, IDisposable
	{
		private static readonly Tid TID = new Tid(typeof(JobServiceImpl), "JOBS");

		private DirectoryInfo jobDataRootDir = new DirectoryInfo("JobData");

		public JobServiceImpl ()
		{
		}

		public T CreateJob<T>(Cyleno.EMS.ClientAPI.IClientSession clientSesson) where T : ClApiJobBase, new()
		{
			JobEnviroment jobEnviroment = this.CreateEnviromentForJob();
			// The UUID is a fixed prefix followed by the session UUID and the job number; for
			// session UUID abc and number 7 it ends in /Session/abc/Job/#7.
			string jobUUID = new StringBuilder().Append ("Cyleno/VEM/Client").Append ("/Session/")
				.Append (clientSesson.UUID).Append ("/Job/#").Append (jobEnviroment.JobUniqueNumber.ToString())
				.ToString();

			T job = new T ();
			job.InitJob (jobUUID, jobEnviroment);

			return job;
		}

		public ClApiJobBase ActivateAndRun(ClApiJobBase job)
		{
			// Marshal publishes the job under its UUID as the remoting URI before Run is called.
			RemotingServices.Marshal (job, job.JobUUID);
			job.Run ();

			NTrace.post(Static.TraceLvl.Verbose, TID, "Activate and run job " + job.JobUUID);

			return job;
		}


		private JobEnviroment CreateEnviromentForJob()
		{
			IMagucNumber  jobUniqNumber = GenerateUniqueJobNumber();

			string workingPath = Path.Combine(jobDataRootDir.FullName, "Job#" + jobUniqNumber.Num);
			// Only a path is built here: constructing a DirectoryInfo does not create the
			// directory on disk.
			DirectoryInfo jobWorkDir = new DirectoryInfo (workingPath);
			return new JobEnviroment (jobWorkDir, jobUniqNumber);
		}

		private IMagucNumber GenerateUniqueJobNumber()
		{
			return UniqueNumberGenerator.Instance.GenerateUniqueNumber ();
		}

		public void Dispose ()
		{
		}
	}
}
