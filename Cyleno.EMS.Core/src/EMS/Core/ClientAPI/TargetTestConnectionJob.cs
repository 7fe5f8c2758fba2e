/*
 * Runs a background job that tests a target's vCenter connection and records the outcome on the
 * target. SetArguments must be called first to capture the target and its connection settings. The
 * payload then connects and fills a new topology, reports 100% progress, and sets the job result
 * to an error message or null. Finally it marks the target available with the refreshed topology,
 * or unavailable, and saves the working state under its write lock.
 */
using System;
using System.Threading;
using Cyleno.EMS.Common.Logging;
using Cyleno.EMS.ClientAPI;
using Cyleno.EMS.Core.Data.Model;

namespace Cyleno.EMS.Core.ClientAPI
{
	internal sealed class TargetTestConnectionJob : ClApiJobBase
	{
		private static readonly Tid TID = new Tid(typeof(ExportCollectorsLogJob), "TCJOB");

		private Target _target;
		private string _targetComputerName;
		private ConnectionSettings _connectionSettings;

		public TargetTestConnectionJob()
		{
		}

		public void SetArguments(Target target)
		{
			if (target == null)
				throw new ArgumentNullException(nameof(target));

			_target = target;
			_connectionSettings = target.ConnectionSettings.Clone();
			_targetComputerName = _connectionSettings.Host;

			NTrace.post(Tid.Info, TID, "Init job arguments. Target: " + _targetComputerName);
		}

		protected override void JobPayloadRoutine()
		{
			Topology topology;
			var errorInfo = this.CheckConnection(out topology);

			ReportProgress(100, "Done for " + _targetComputerName);

			if (errorInfo != null)
				this.SetResult(GetMessage(errorInfo));
			else
				this.SetResult(null);

			// The status update runs after the result is set, and it catches its own failures, so
			// an error there is only logged and never changes the reported result.
			UpdateTargetStatus(errorInfo == null, topology);
		}

		/// <summary>
		/// Cancellation terminates the job and reports success without using timeoutMs.
		/// </summary>
		protected override bool CancelJob(int timeoutMs)
		{
			Terminate();
			return true;
		}

		private string GetMessage(Exception ex)
		{
			// Only the unsupported-version fault gets a prefix naming the host; for host vc01 the
			// message starts with "Cannot connect to 'vc01'." followed by the fault message.
			Exception vex = ex as ViScannerException<UnsupportedVersionFault>;

			if (vex != null)
				return "Cannot connect to '" + this._targetComputerName + "'." + vex.Message;

			return ex.Message;
		}

		/// <summary>
		/// Returns the caught exception instead of throwing, so the payload can turn it into a
		/// result; thread aborts are logged and rethrown so termination still unwinds the job.
		/// </summary>
		private Exception CheckConnection(out Topology topology)
		{
			try
			{
				topology = new Topology();

				using (var viDataAccess = ViDataAccessFactory.CreateFor(VirtualizationPlatform.vCenter, _connectionSettings))
				{
					viDataAccess.Connect();
					viDataAccess.Fill(topology.Container);
				}

				return null;
			}
			catch (ThreadAbortException)
			{
				topology = null;
				NTrace.post(Tid.Info, TID, "Check connection, aborting.");
				throw;
			}
			catch (Exception ex)
			{
				topology = null;
				NTrace.post(Tid.Info, TID, "Check connection error: " + ex.ToString());
				return ex;
			}
		}

		private void UpdateTargetStatus(bool isTagetCheckPass, Topology updatedTopology)
		{
			try
			{
				var state = _target.WorkingState;

				if (state != null)
				{
					// Any failure in this block other than a thread abort, whether from the lock,
					// the target calls or Save, is only logged below.
					using (var rwlocker = state.ReadWriteLock.AcquireWriteLock(1000))
					{
						if (isTagetCheckPass)
						{
							_target.SetAvailable();

							_target.RefreshTopologyData(updatedTopology);
						}
						else
						{
							_target.SetUnavailable();
						}

						state.Save();
					}
				}
				else
				{
					NTrace.post(Tid.Error, TID, "Cannot update target status. State not found. Target: " + this._targetComputerName);
				}
			}
			catch (ThreadAbortException)
			{
				NTrace.post(Tid.Info, TID, "UpdateTargetStatus, aborting.");
				throw;
			}
			catch (Exception ex)
			{
				NTrace.post(Tid.Error, TID, "Cannot update target status: " + ex.ToString());
			}

		}
	}
}
