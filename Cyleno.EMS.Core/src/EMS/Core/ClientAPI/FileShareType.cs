namespace Cyleno.EMS.Core.ClientAPI
{
    /// <summary>
    /// Read allowances of a shared file (SharedFileOptions): the file is deleted after so many downloads.
    /// </summary>
    internal static class FileShareType
    {
        public const int OneTime = 1;
    }

    internal static class FileExportType
    {
        public const int DeleteAfterDownload = FileShareType.OneTime;
    }

    /// <summary>
    /// Status codes of a connection check (VMwareConnector.CheckConnectionAvailable: 0 OK,
    /// 1 unknown fault, 2 unsupported version, 3 timeout); the EM names the unknown fault.
    /// </summary>
    internal enum ConnectionStatus
    {
        Unknown = 1
    }
}
