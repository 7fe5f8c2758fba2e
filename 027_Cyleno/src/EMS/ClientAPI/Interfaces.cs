namespace Cyleno.EMS.ClientAPI
{    
    /// <summary>
    /// CANCELLATION_PENDING means a cancel has been asked for but has not finished yet.
    /// </summary>
    public enum ClApiJobStatus
    {
        PREPARED,
        RUNNING,
        CANCELED,
        TERMINATED,
        COMPLETED_NOERROR,
        COMPLETED_ERROR,
        CANCELLATION_PENDING
    }

    public enum ExportLogStage
    {
        MAKE_ARCHIVE,
        COPY_ARCHIVE
    }
}
