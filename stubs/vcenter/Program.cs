// Stand-in for a vCenter / ESX server (the vim25 SOAP web service at /sdk), which this program
// talks to but which cannot be had here. It answers on 127.0.0.1 from an inventory XML file.
// Usage: vcenter.exe <port> <inventory.xml> [https]
// With https it serves over TLS, as the collector expects, and runs the hosts' CIM-XML server on
// port 5989 beside it (CimServer.cs).
namespace Stubs.VCenter
{
    using System;
    using System.Threading;

    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2 && (args.Length != 3 || args[2] != "https"))
            {
                Console.Error.WriteLine("usage: vcenter.exe <port> <inventory.xml> [https]");
                return 2;
            }
            var inventory = Inventory.Load(args[1]);
            var server = new VCenterServer(inventory);
            server.Start(int.Parse(args[0]), args.Length == 3);
            Console.WriteLine("vCenter stand-in listening on " + server.Url);
            if (args.Length == 3)
            {
                new CimServer(inventory).Start(5989);
                Console.WriteLine("CIM-XML stand-in listening on https://127.0.0.1:5989/cimom");
            }
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
