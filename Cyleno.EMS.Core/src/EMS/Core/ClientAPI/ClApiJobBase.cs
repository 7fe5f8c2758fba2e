using System;
using System.Collections.Generic;
using System.Net.Security;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Remoting.Messaging;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Cyleno.EMS.ClientAPI;
using Cyleno.EMS.Common.Logging;
using Cyleno.EMS.Common.Threading;

namespace Cyleno.EMS.Core.ClientAPI
{
	/// <summary>
	/// Remotable job that runs JobPayloadRoutine on its own thread; clients poll status, progress
	/// and results across the remoting boundary.
	/// </summary>
	public abstract class ClApiJobBase : MarshalByRefObject, IClApiJob
	{
		private static readonly Tid TID = new Tid(typeof(ClApiJobBase), "BJOB");

		/// <summary>
		/// Progress entries are drained by each GetProgressInfo call, so every entry is delivered
		/// at most once.
		/// </summary>
		private List<JobProgressInfo> _progressQ = new List<JobProgressInfo>(30);
		private int _currentProgress = 0;
		// The job status.
		private int m_status;
		/// <summary>
		///The exception that object of this class will generate instead complete successfully.
		/// </summary>
		private JobException m_joberror;
		private object m_result;
		private DateTime m_creationTime;
		private DateTime m_startRunning;
		private Thread m_thread;

		protected abstract void JobPayloadRoutine();

		public ClApiJobBase()
		{
			m_creationTime = DateTime.UtcNow;
		}

		public void InitJob(string jobUUID, JobEnviroment env)
		{
			JobUUID = jobUUID;
			JobEnviroment = env;
		}

		public string JobUUID { get; private set; }

		public JobEnviroment JobEnviroment { get; private set; }

		public IMagucNumber MagicNumber
		{
			get { return JobEnviroment.JobUniqueNumber; }
		}

		public string WorkingDirectory
		{
			get { return JobEnviroment.WorkDirFullPath; }
		}

		internal DateTime Created
		{
			get
			{
				return m_creationTime;
			}
		}


		public override object InitializeLifetimeService()
		{
			ILease lease = null;
			lease = (ILease)base.InitializeLifetimeService();
			// Lease times can only be changed before the lease becomes active.
			if (lease.CurrentState == LeaseState.Initial)
			{
				// The proxy stays alive for two minutes, and each call extends it to at least one
				// minute; a client that stops polling loses the object.
				lease.InitialLeaseTime = TimeSpan.FromMinutes(2);
				lease.RenewOnCallTime = TimeSpan.FromMinutes(1);
				// Disable lease seviece.
				lease.SponsorshipTimeout = TimeSpan.Zero;
			}

			return lease;
		}

		/// <summary>
		/// Closes service and disconnects remotable object.
		/// </summary>
		[OneWay]
		public void Close()
		{
			try
			{
				RemotingServices.Disconnect(this);
			}
			catch (Exception) { } //lets assume already disconnected

			// Runs even when Disconnect failed, so the job environment is always released.
			JobEnviroment.Dispose();

			NTrace.post(NTrace.SEVERITY_RELEASE, TID, JobUUID + " job was closed.");
		}

		/// <summary>
		/// Get the job error if the job failed. Otherwise return NULL.
		/// </summary>
		/// <returns>The job error if the job failed.</returns>
		public JobException GetError()
		{
			return m_joberror;
		}

		/// <summary>
		/// Returns progress info array
		/// </summary>
		/// <param name="status">The job status.</param>
		/// <returns>The progress info.</returns>
		public JobProgressInfo[] GetProgressInfo(out ClApiJobStatus status)
		{
			status = Status;

			JobProgressInfo[] ret = null;
			// After completion nothing is returned, so progress still queued is dropped once the
			// job is done.
			if (!IsComplete)
			{
				lock (_progressQ)
				{
					if (_progressQ.Count > 0)
					{
						ret = _progressQ.ToArray();
						_progressQ.Clear();
					}
				}
			}

			return ret;
		}

		/// <summary>
		/// Job cancellation method. If the return value is true, job was canceled. If the return value of this method is false, 
		/// we must wait some time.
		/// </summary>
		/// <param name="timeoutMs">Cancellation timeout in milliseconds.</param>
		/// <returns>True  - if job was canceled successfully, False - if we need to wait until the done event is signaled.</returns>
		protected virtual bool CancelJob(int timeoutMs)
		{
			Status = ClApiJobStatus.Aborting;

			Thread.Sleep(1); //it helps to increase thread performace.

			// On timeout the status goes back to Running, so CancellationPending turns false again
			// and the payload carries on.
			if (m_thread.Join(timeoutMs))
			{
				Status = ClApiJobStatus.Canceled;
				return true;
			}
			else
			{
				Interlocked.CompareExchange(ref m_status, (int)ClApiJobStatus.Running, (int)ClApiJobStatus.Aborting);
				return false;
			}
		}

		/// <summary>
		/// Cancels the job.
		/// </summary>
		/// <param name="timeoutMs">Cancellation timeout in milliseconds.</param>
		/// <returns>True  - if job was canceled successfully, False - if job wasn't canceled successfully.</returns>
		public bool Cancel(int timeoutMs)
		{
			NTrace.post(NTrace.SEVERITY_TURBO, TID, "Try to cancel job " + JobUUID);
			// A job that has completed, failed or is already aborting cannot be cancelled, and
			// returns false.
			if (Status != ClApiJobStatus.Running) // If  job is not running
			{
				return false;
			}
			bool cancelSuccessfully = CancelJob(timeoutMs);
			if (cancelSuccessfully)
			{
				NTrace.post(NTrace.SEVERITY_TURBO, TID, "Job was canceled " + JobUUID);
			}
			else
			{
				NTrace.post(NTrace.SEVERITY_TURBO, TID, "Job is still running " + JobUUID);
			}
			return cancelSuccessfully;
		}

		/// <summary>
		/// The methoud terminate job.
		/// </summary>
		public void Terminate()
		{
			NTrace.post(NTrace.SEVERITY_TURBO, TID, "Terminate job " + JobUUID);
			// A one-millisecond join lets an already finished thread skip the abort.
			if (!m_thread.Join(1))
			{
				Status = ClApiJobStatus.Aborted;
				try
				{
					m_thread.Abort();
					NTrace.post(NTrace.SEVERITY_TURBO, TID, "Job was successfully terminated " + JobUUID);
				}
				catch (Exception ex)
				{
					NTrace.post(NTrace.SEVERITY_TURBO, TID, "Job '{" + JobUUID + "}' terminated with error. " + ex.ToString());
					m_joberror = new JobException(Resources.ClApiJobWasTerminated, ex);
				}
			}
		}

		/// <summary>
		/// Get result of job if they was not cancelled or failed.
		/// </summary>
		/// <returns>The job result if the job completed successfully and the result was returned.</returns>
		public object GetResult()
		{
			return m_result;
		}

		/// <summary>
		/// Gets the value of job completed flag.
		/// </summary>
		public bool IsComplete
		{
			// Canceled and Aborted do not count as complete here, so progress polling still drains
			// the queue in those states.
			get { return Status == ClApiJobStatus.Completed || Status == ClApiJobStatus.Failed; }
		}


		/// <summary>
		/// Job status
		/// </summary>
		public ClApiJobStatus Status
		{
			// The status is written from the job thread, the remoting threads and the cancel path,
			// so it is stored as an int and accessed atomically.
			get { return (ClApiJobStatus)Thread.VolatileRead(ref m_status); }
			private set { Interlocked.Exchange(ref m_status, (int)value); }
		}

		/// <summary>
		/// This function can be overided in inheritor classes.
		/// This function add progress info in Progress info queue.  
		/// </summary>
		/// <param name="messsage">The progress message.</param>
		protected virtual void ReportProgress(string messsage)
		{
			// Reuses the last percentage so a text-only update does not move the progress bar.
			ReportProgress(_currentProgress, messsage);
		}

		protected virtual void ReportProgress(int progress, string messsage)
		{
			lock (_progressQ)
			{
				_progressQ.Add(new JobProgressInfo(progress, messsage));
				_currentProgress = progress;
			}
		}

		protected virtual bool CancellationPending
		{
			get { return Status == ClApiJobStatus.Aborting; }
		}

		/// <summary>
		/// Set result object that will be returned by GetResult() method.
		/// </summary>
		/// <param name="result">The job result</param>
		protected void SetResult(object result)
		{
			m_result = result;
		}

		internal void Run()
		{
			NTrace.post(NTrace.SEVERITY_TURBO, TID, "Start job " + JobUUID);
			// Set before the thread starts, so a Cancel that arrives immediately finds the job
			// Running.
			Status = ClApiJobStatus.Running;

			ThreadStartWrapper runner = new ThreadStartWrapper(this._job);
			m_thread = runner.LaunchWorkAsync(ThreadPriority.Normal);

			m_startRunning = DateTime.UtcNow;
		}

		private void _job()
		{
			try
			{
				// Running is written again on the job thread; a cancel that lands between Run and
				// this line is overwritten.
				Status = ClApiJobStatus.Running;

				JobPayloadRoutine();

				Status = ClApiJobStatus.Completed;
			}
			catch (ThreadAbortException)
			{
				// Reached through Terminate's Thread.Abort; the status matches what Terminate set.
				Status = ClApiJobStatus.Aborted;
			}
			catch (Exception ex)
			{
				NTrace.post(1, TID, "Job '{" + JobUUID + "}' failed with error. " + ex.ToString());
				Status = ClApiJobStatus.Failed;
				m_joberror = new JobException(Resources.ClApiJobWasTerminated, ex);
			}
		}
	}
}
