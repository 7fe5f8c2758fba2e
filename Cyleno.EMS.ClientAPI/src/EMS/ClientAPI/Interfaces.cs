/*
 * Two status enums whose later members are aliases: each alias shares the value of an earlier
 * member, so for example Completed, Result and Stopped all equal COMPLETED_NOERROR (4) and compare
 * equal.
 */
namespace Cyleno.EMS.ClientAPI
{    
    public enum ClApiJobStatus
    {
        PREPARED,
        RUNNING,
        CANCELED,
        TERMINATED,
        COMPLETED_NOERROR,
        COMPLETED_ERROR,
        CANCELLATION_PENDING,
        Running = RUNNING,
        Canceled = CANCELED,
        Aborted = TERMINATED,
        Completed = COMPLETED_NOERROR,
        Result = COMPLETED_NOERROR,
        Stopped = COMPLETED_NOERROR,
        Failed = COMPLETED_ERROR,
        Aborting = CANCELLATION_PENDING
    }

    public enum ExportLogStage
    {
        MAKE_ARCHIVE,
        COPY_ARCHIVE,
        ARCHIVE_LOGS = MAKE_ARCHIVE
    }
}
