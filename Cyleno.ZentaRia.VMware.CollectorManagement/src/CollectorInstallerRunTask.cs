/*
 * Runs an Install or Uninstall task against one CollectorInstaller object and records the outcome
 * on that object. ExecuteTask refuses to start while any task is registered as running, then loads
 * the projection and builds the task with this class's paths, credentials and timeout.
 * ExceuteTaskInternal commits InProgress first, then sets Done or an Error status. A finally block
 * then refreshes the collector service status and commits again, so the object is updated whether
 * the task succeeded or failed. Commit, lookup and ZentaRiaException failures are logged as events
 * rather than thrown.
 */
using System;
using Cyleno.ZentaRia.VMware.CollectorManagement.Modules;
using Cyleno.ZentaRia.VMware.CollectorManagement.Utils;

namespace Cyleno.ZentaRia.VMware.CollectorManagement {
    public sealed class CollectorInstallerRunTask : HostModuleUnit {

        public CollectorInstallerRunTask(IModule hostModule) : base(hostModule) {
        }

        /// <summary>
        /// Entity Id of CollectorInstaller
        /// </summary>
        public Guid TargetObjectId {get;set;}

        public string ProductPath {
            get;
            set;
        }

        public string StarterPath {
            get;
            set;
        }

        public Credentials Credentials {
            get;
            set;
        }

        /// <summary>
        /// Result waiting timeout
        /// </summary>
        public int TimeoutSeconds {
            get;
            set;
        }

        public void ExecuteTask(string taskName) {
            // Counts the tasks in the process-wide list kept by InstallerTaskBase. When any is
            // running, the object is not touched and nothing is committed.
            if (InstallerTaskBase.GetRunningTaskCount() != 0) {
                HostModule.LoggingContext.WriteLine("Cannot run task '{0}'. Reason: There is another task is already running.", taskName);
                return;
            } 
 
            // Stays empty unless the finally block runs; it then holds the status read before the
            // last commit, for the error message.
            string finalTaskState = string.Empty;

            try {
                var collectorInstaller = GetProjection<CollectorInstallerProjection>(TargetObjectId);

                InstallerTaskBase task = null;
                // Only the exact names 'Install' and 'Uninstall' are accepted, and the match is
                // case-sensitive.
                switch (taskName) {
                    case "Install":
                        task = new InstallTask(HostModule) {
                            ProductPath = ProductPath,
                            StarterPath = StarterPath,
                            Credentials = Credentials,
                            TimeoutSeconds = TimeoutSeconds
                        };
                        break;
                    case "Uninstall":
                        task = new UnInstallTask(HostModule) {
                            ProductPath = ProductPath,
                            StarterPath = StarterPath,
                            Credentials = Credentials,
                            TimeoutSeconds = TimeoutSeconds
                        };
                        break;
                    default:
                        // Thrown inside the try, but it is not a ZentaRiaException, so it leaves this
                        // method unhandled.
                        throw new InvalidOperationException("Unknown task name. Task name: " + taskName);
                }

                // The finally also runs when the task fails, so the error status set by
                // ExceuteTaskInternal still gets committed.
                try {
                    if (task != null) {
                        ExceuteTaskInternal(task, collectorInstaller);
                    }
                } finally {
                    //always update for actual data
                    collectorInstaller.CollectorServiceStatus = CollectorServiceUtil.GetCollectorServiceStatus();

                    // Captured before Commit so that, if Commit throws, the log can still say
                    // whether the task reached Done.
                    finalTaskState = collectorInstaller.TaskStatus;
                    collectorInstaller.Commit();
                }
            } catch (OperationsManagerObjectProjectionCommitException) {
                LogErrorStartInstallerTaskCannotModifyInstallerObject(taskName, finalTaskState);
            } catch (OperationsManagerObjectNotFoundException) {
                LogErrorStartInstallerTaskInstallerObjectNotFound(taskName);
            } catch (ZentaRiaException error) {
                error.LogError(HostModule);
            }
        }

        private void ExceuteTaskInternal(InstallerTaskBase task, CollectorInstallerProjection collectorInstaller) {
            // Committed before the task starts so that the object shows InProgress while it runs.
            collectorInstaller.TaskStatus = InstallerTaskStatus.InProgress;
            collectorInstaller.Commit();

            try {
                task.Execute(collectorInstaller);
                collectorInstaller.TaskStatus = InstallerTaskStatus.Done;
            } catch (ZentaRiaException exception) {
                exception.LogError(HostModule);

                // Installer failures record the exit code, for example 'Error:5' for exit code 5.
                // Other ZentaRia failures record the message instead. Both kinds are logged and
                // not rethrown.
                if (exception is CollectorInstallerErrorException) {
                    collectorInstaller.TaskStatus = string.Concat(
                          InstallerTaskStatus.Error
                        , ":"
                        , (exception as CollectorInstallerErrorException).ExitCode
                    );
                } else {
                    collectorInstaller.TaskStatus = InstallerTaskStatus.Error + ":" + exception.Message;    
                }
            } catch (Exception exception) {
                collectorInstaller.TaskStatus = InstallerTaskStatus.Error + ":" + exception.Message;
                // Non-ZentaRia failures are rethrown after the status is set. The caller's finally
                // still commits that error status.
                throw;
            }
        }

        private void LogErrorStartInstallerTaskInstallerObjectNotFound(string taskName) {
            HostModule.LogEvent(
                string.Format(
                      Resources.ErrorStartInstallerTaskInstallerObjectNotFound
                    , TaskNameToParam0(taskName))
                , LogScriptEventSeverity.Error);
        }

        private void LogErrorStartInstallerTaskCannotModifyInstallerObject(string taskName, string taskStatus) {
            var param0 = TaskNameToParam0(taskName);
            // Any status other than exactly Done selects the error text, including the empty value
            // left when the finally never ran.
            var param1 = (taskStatus == InstallerTaskStatus.Done)
                       ? Resources.ErrorStartInstallerTaskParam1Success
                       : Resources.ErrorStartInstallerTaskParam1Error;

            HostModule.LogEvent(
                string.Format(
                      Resources.ErrorStartInstallerTaskCannotModifyInstallerObject
                    , param0
                    , param1)
                , LogScriptEventSeverity.Error);
        }

        /// <summary>
        /// Maps the two accepted task names to their resource text and throws for any other name.
        /// </summary>
        private string TaskNameToParam0(string taskName) {
            switch (taskName) {
                case "Install": 
                    return Resources.ErrorStartInstallerTaskParam0Install;
                case "Uninstall":
                    return Resources.ErrorStartInstallerTaskParam0Uninstall;

                default:
                    throw new InvalidOperationException("Unknown task name. Task name: " + taskName);
            }
        }
    }
}
