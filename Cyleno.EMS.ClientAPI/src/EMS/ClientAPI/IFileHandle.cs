/*
 * A file with a Name and a byte Size, plus calls that get transfer connection details and start
 * the transfer.
 */
using System;

namespace Cyleno.EMS.ClientAPI
{
    public interface IFileHandle
    {
        String Name { get; }

        Int64 Size { get; }

        FileTransferConnectionInfo GetConnectionInfo();

        void InitiateTransfer();
    }
}
