/*
 * Holds the host, port and token bytes for a file transfer connection, each set once in the
 * constructor.
 */
using System;

namespace Cyleno.EMS.ClientAPI
{
	[Serializable]
	public class FileTransferConnectionInfo
	{
		public readonly string Host;

		public readonly int Port;

		public readonly byte[] Token;

		public FileTransferConnectionInfo(string host, int port, byte[] token)
		{
			this.Host = host;
			this.Port = port;
			this.Token = token;
		}
	}
}
