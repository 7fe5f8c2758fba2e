/*
 * Forwards its arguments as one command packet to a collector command server over a named pipe and
 * prints the replies. With no arguments it prints usage, and a lone -? or -help also lists the
 * command names from the server's parse table. The pipe name is read from the registry before
 * connecting. Each failure path prints a message and exits with its own code.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using ixtaNex.CmdServer;
using ixtaNex.Ipc;
using ixtaNex.Ipc.NamedPipeImpl;

namespace brateZo
{
	// Test harness for command server...
	// This application should only be run as the same user as the cyleno.collector service.
	public class CollectorUtil
	{
		private static readonly string NL = Environment.NewLine;

		[STAThread]
		static void Main(string[] args)
		{
			if (0 == args.Length)
			{
				string versionString = Assembly.GetExecutingAssembly().GetName().Version.ToString();

				Console.WriteLine("collectorUtil, VM command line processor (" + versionString + ")" + NL
					+ "Usage: collectorUtil [command] [arguments]" + NL);

				return;
			}

			if (1 == args.Length)
			{
				if (("-?" == args[0]) || ("-help" == args[0]))
				{
					string versionString = Assembly.GetExecutingAssembly().GetName().Version.ToString();

					Console.WriteLine("collectorUtil, VM command line processor (" + versionString + ")" + NL
						+ "Usage: collectorUtil [command] [arguments]" + NL
						+ "where 'command' is one of the following list." + NL
						+ "A sample command would look like:" + NL
						+ "c:\\>collectorUtil powerOnVM VMGUEST:500e9a55-e663-554f-6a15-cad9d4d6c93c" + NL);

					// Length counts every cell of the two-dimensional table, so halving it gives
					// the row count when there are two columns; for example, 10 rows give Length
					// 20 and 10 printed names.
					for (int i = 0; i < (CmdServer.parseTable.Length / 2); i++)
					{
						Console.WriteLine("   " + CmdServer.parseTable[i, 0]);
					}

					return;
				}
			}

			CmdPacket packet = new CmdPacket(args);

			string serverName = null;

			try
			{
				ixtaNex.RegistryAccess regAccess = ixtaNex.RegistryAccess.getInstance();
				serverName = regAccess.getStringQuietly("Collector", "IpcServerName", null);

				// An absent or empty value ends the run with exit code 1 before any pipe is
				// opened.
				if ((null == serverName) || String.IsNullOrEmpty(serverName))
				{
					Console.WriteLine("Collector Cmd Server does not appear to be running.");
					Environment.Exit(1);
				}
			}
			catch (Exception)
			{
				Console.WriteLine("Cmd Server not installed.");
				Environment.Exit(2);
			}

			Console.WriteLine();

			try
			{
				int returnCode = -1;

				using (IpcClient client = new ixtaNex.Ipc.NamedPipeImpl.NamedPipeIpcClient(serverName))
				{
					IpcPipe pipe = null;

					try
					{
						pipe = client.Connect();

						CmdPacket.sendCmd(pipe, packet);

						// The test first reads the state of the packet just sent, then that of
						// each reply; state-1 replies are printed as progress, and the first reply
						// above 1 ends the loop and becomes the result.
						while (1 >= packet.state)
						{
							packet = CmdPacket.receiveCmd(pipe);

							if (1 == packet.state)
								Console.WriteLine(packet.message);
						}

						Console.WriteLine(packet.ToString());
						returnCode = packet.state;
					}
					finally
					{
						// Closing here releases the pipe even when sending or receiving throws,
						// before the outer handlers choose an exit code.
						if (null != pipe)
						{
							pipe.Close();
							pipe = null;
						}
					}
				}

				// Only a final state of 3 gives a nonzero exit after a completed exchange.
				if (3 == returnCode)
				{
					Console.Error.WriteLine(packet.ToString());
					Environment.Exit(5);
				}
			}
			catch (Win32Exception e)
			{
				// Trimming the trailing period keeps "Access denied." from ending up as "Access
				// denied.. HRESULT".
				string error = (e.Message ?? string.Empty).TrimEnd('.') + ". "
					+ "HRESULT: " + e.ErrorCode + "; Code: " + e.NativeErrorCode;

				Console.WriteLine(error);
				Console.Error.WriteLine(error);

				Environment.Exit(e.NativeErrorCode);
			}
			catch (UnauthorizedAccessException ua)
			{
				// The product name comes from the pipe client's assembly, and any inner Win32
				// reason is appended in parentheses.
				string productName =
					((AssemblyProductAttribute)typeof(NamedPipeIpcClient).Assembly
						.GetCustomAttributes(typeof(AssemblyProductAttribute), false)[0]).Product;

				Win32Exception winException = ua.InnerException as Win32Exception;

				string message = string.Format(
                    "The account used to run this task must be the same as the {0} account.",
					productName);

				if (null != winException)
				{
					message = message
						+ " (" + ((winException.Message ?? string.Empty).TrimEnd('.')) + ")";
				}

				Console.WriteLine("Error: " + message);
				Console.Error.WriteLine(message);
				Environment.Exit(4);
			}
			catch (Exception e)
			{
				Console.WriteLine("Error: " + e.Message);
				Console.Error.WriteLine(e.Message);
				Environment.Exit(10);
			}
		}
	}
}
