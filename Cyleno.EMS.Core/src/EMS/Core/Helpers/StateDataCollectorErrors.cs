namespace Cyleno.EMS.Core.Helpers
{
    /// <summary>
    /// Error codes of the VI scanner's faults, as the client API hands them to its clients
    /// (the web console reads 1, 2, 3 and 5).
    /// </summary>
    public enum StateDataCollectorErrors
    {
        InvalidCredentials = 1,
        NoPermission = 2,
        RuntimeFault = 3,
        UnknownFault = 4,
        CommunicationFailed = 5,
        UnsupportedVersionFault = 6
    }
}
