// Stand-in for a vCenter / ESX server (the vim25 SOAP web service at /sdk), which this program
// talks to but which cannot be had here. It answers on 127.0.0.1 from an inventory XML file.
// Usage: vcenter.exe <port> <inventory.xml>
namespace Stubs.VCenter
{
    using System;
    using System.Threading;

    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: vcenter.exe <port> <inventory.xml>");
                return 2;
            }
            var server = new VCenterServer(Inventory.Load(args[1]));
            server.Start(int.Parse(args[0]));
            Console.WriteLine("vCenter stand-in listening on " + server.Url);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
