/*
 * Cmdlet that asks the service to test connectivity to VMware servers and reports one result
 * object per server. Process runs three steps in order. CreateTestConnectionJobs starts
 * server-side test jobs and wraps each one in a ConnectivityTestTaskWrapper. TrackTestProgress
 * polls the jobs every 500 ms and updates the progress bars. WriteTestResult emits the outcomes.
 * Every wrapper is also queued in m_dispQ so that Finalisation can close the jobs afterwards, even
 * if polling stopped early. With no Server argument, every server the service knows about is
 * tested.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using System.Threading;

using Cyleno.EMS.ClientAPI;
using Cyleno.Psves.Helpers;

namespace Cyleno.Psves
{
    [Cmdlet(VerbsDiagnostic.Test, "VMwareServerConnection", DefaultParameterSetName = "LocalhostServerParamSet")]
    public sealed class TestVMwareServerConnection : CommonConnectionParametersCmdlet
    {
        private static readonly string NoVMwareServerText = Resources.TestVMwareServerConnectionNoVMwareServer;
        /// <summary>
        /// Wrappers waiting to be disposed in Finalisation, added as each job is wrapped.
        /// </summary>
        private List<IDisposable> m_dispQ = new List<IDisposable>();

        /// <summary>
        /// Pairs one server-side test job with its progress record and its final outcome. The
        /// activity id is the server's index, so each server gets its own progress bar.
        /// </summary>
        private sealed class ConnectivityTestTaskWrapper : IDisposable
        {
            public IClApiJob Job { get; private set; }
            public bool TestDone { get; private set; }
            public bool TestPassed { get; private set; }
            public string ServerName { get; private set; }
            public string Error { get; private set; }

            private static readonly string ProgressRecordActivityName = Resources.TestVMwareServerConnectionProgressRecordActivityName;
            private Cmdlet _cmdlet;
            private bool _quiet;
            readonly System.Management.Automation.ProgressRecord Progress;

            public ConnectivityTestTaskWrapper(Cmdlet cmdlet, IClApiJob job, int activityid, string serverName, bool quiet)
            {
                _quiet = quiet;
                _cmdlet = cmdlet;
                TestDone = false;
                Job = job;
                ServerName = serverName;
                Progress = new ProgressRecord(activityid, ProgressRecordActivityName, serverName)
                {
                    PercentComplete = 0,
                    RecordType = ProgressRecordType.Processing
                };
            }

            /// <summary>
            /// Marks the test finished, sets the bar to 100% and appends Passed or Failed to the
            /// server name shown as the status text.
            /// </summary>
            internal void SetActivityComplete(bool testPassed, string error)
            {
                TestDone = true;
                TestPassed = testPassed;
                Error = error;

                Progress.PercentComplete = 100;
                Progress.StatusDescription += (testPassed ? " [Passed]" : " [Failed]");

                WriteProgress();
            }

            /// <summary>
            /// The job reports no real percentage, so the bar creeps up by one per poll and wraps
            /// from 99 back to 0. At the 500 ms poll interval, one full cycle of 100 polls takes
            /// about 50 seconds.
            /// </summary>
            internal void IncrementProgress()
            {
                if (Progress.PercentComplete >= 99)
                {
                    Progress.PercentComplete = 0;
                }
                else
                {
                    Progress.PercentComplete += 1;
                }
                WriteProgress();
            }

            /// <summary>
            /// Quiet suppresses all progress output, including the final Passed or Failed update.
            /// </summary>
            internal void WriteProgress()
            {
                if (_quiet)
                {
                    return;
                }

                _cmdlet.WriteProgress(Progress);
            }

            /// <summary>
            /// Clearing Job before closing it means a second Dispose finds null and does nothing.
            /// </summary>
            public void Dispose()
            {
                _cmdlet = null;
                var tmpjob = Job;
                Job = null;
                if (tmpjob != null)
                {
                    tmpjob.Close();
                }
            }
        }

        /// <summary>
        /// Starts as the shared empty-array instance. CreateTestConnectionJobs checks for it by
        /// reference to tell that Server was never set.
        /// </summary>
        private string[] m_VMwareServer = EmptyArray<string>.Instance;

        /// <summary>
        ///     The identifiers or names of the VMware servers to test the connection to.
        /// </summary>
        [Parameter(Mandatory = false, Position = 0, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNullOrEmpty]
        public string[] Server
        {
            get { return m_VMwareServer; }
            set { m_VMwareServer = value; }
        }

        /// <summary>
        /// Indicates whether to avoid interactive output or not.
        /// Enables this switch when you do not expect interactive output, especially in scripts.
        /// Default is false, cmdlet will stream progress to the host unless this switch is set.
        /// </summary>
        [Parameter]
        public SwitchParameter Quiet { get; set; }

        protected override void Process()
        {
            WriteTestResult(TrackTestProgress(CreateTestConnectionJobs()));
        }

        private ConnectivityTestTaskWrapper[] CreateTestConnectionJobs()
        {
            var servers = Server;

            // Tell the service to test connections with all available VMware servers
            if (Object.ReferenceEquals(m_VMwareServer, EmptyArray<string>.Instance))
            {
                // Uses the host name of each target contract known to the service.
                servers = EnumUtils.SelectToArray(ExecutionContext.ClApiInterface.GetInstances<TargetDataContract>(), targ => targ.HostName);
            }

            // The custom handler turns only the too-many-targets fault into a terminating cmdlet
            // error. Any other failure is rethrown unchanged.
            var jobs = ExecutionContext.ClApiInterface.GetInvoker<TargetDataContract>("CreateTestConnectionJob",
                new CustomErrorHandler((err, term) =>
                {
                    var ex = err.Exception as ClApiException<MethodFault>;
                    if (ex?.Args.FaultReasonCode == MethodFaultReasonCode.ConnectionTestTargetCountExceed)
                    {
                        ErrorHandler.HandleError(PsvesErrors.CannotTestConnectionsTooManyTargetsSpecified(ex), true);
                    }
                    else
                    {
                        throw err.Exception;
                    }
                }))
                    .Arg("targets", servers)
                    .Invoke<IClApiJob[]>(); // Create server-side connection tests

            var connectivityTestTasks = new ConnectivityTestTaskWrapper[jobs.Length];

            // Wrappers are paired with server names by position, so job i is taken to belong to
            // servers[i]. The loop stops at the shorter of the two arrays.
            for (int index = 0; index < jobs.Length && index < servers.Length; index++)
            {
                connectivityTestTasks[index] = new ConnectivityTestTaskWrapper(this, jobs[index], index, servers[index], Quiet);
                m_dispQ.Add(connectivityTestTasks[index]);

                // A null job means the service created no test for that name. It is marked failed
                // at once with the no-server text, so polling skips it.
                if (jobs[index] == null) // test job was not created
                {
                    connectivityTestTasks[index].SetActivityComplete(false, NoVMwareServerText);
                }

                // Shows each server's bar, at 0% or already completed, before polling starts.
                connectivityTestTasks[index].WriteProgress();
            }

            return connectivityTestTasks;
        }

        private ConnectivityTestTaskWrapper[] TrackTestProgress(ConnectivityTestTaskWrapper[] connectivityTestTasks)
        {
            // Wait for the tests to complete
            while (true)
            {
                // Finished tests are counted afresh on every pass.
                var testsCompletedCount = 0;
                for (int index = 0; index < connectivityTestTasks.Length; index++)
                {
                    if (connectivityTestTasks[index].TestDone)
                    {
                        testsCompletedCount++;
                        continue;
                    }

                    var job = connectivityTestTasks[index].Job;

                    // Any status other than Running or Stopped ends tracking at once and returns
                    // the wrappers as they are. Unfinished ones then report Connected false with a
                    // null Error.
                    switch (job.Status)
                    {
                        case ClApiJobStatus.Running:
                            connectivityTestTasks[index].IncrementProgress();
                            break;
                        
                        case ClApiJobStatus.Stopped:
                            // A null result string means the test passed. A non-null string is the
                            // failure message.
                            var result = (string)job.GetResult();
                            connectivityTestTasks[index].SetActivityComplete(result == null, result);
                            break;
                        
                        default:
                            return connectivityTestTasks;

                    }
                }

                // Using >= also covers an empty array, which ends on the first pass without
                // sleeping.
                if (testsCompletedCount >= connectivityTestTasks.Length)
                {
                    break;
                }

                Thread.Sleep(500);
            }

            return connectivityTestTasks;
        }

        private void WriteTestResult(ConnectivityTestTaskWrapper[] connectivityTestTasks)
        {
            for (int index = 0; index < connectivityTestTasks.Length; index++)
            {
                // For a passed test, Error carries a fixed availability text instead of the null
                // result.
                WriteObject(new
                {
                    Connected = connectivityTestTasks[index].TestPassed,
                    Server = connectivityTestTasks[index].ServerName,
                    Error = (connectivityTestTasks[index].TestPassed ? "Avaliable" : connectivityTestTasks[index].Error)
                });
            }
        }

        /// <summary>
        /// Disposes each queued wrapper, which closes its job. An exception from one wrapper is
        /// only written to the debug log, so the remaining wrappers are still closed. The queue is
        /// then cleared, so a repeated call does nothing.
        /// </summary>
        protected override void Finalisation()
        {
            for (int i = 0; i < m_dispQ.Count; i++)
            {
                if (m_dispQ[i] != null)
                {
                    try
                    {
                        m_dispQ[i].Dispose();
                    }
                    catch (Exception exc)
                    {
                        DebugLog.WriteDebug(exc.ToString());
                    }
                }
            }
            m_dispQ.Clear();
        }
    }
}
