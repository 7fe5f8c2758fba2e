// Example host of the agent module SDK stand-in: it does the agent's part for one module. It
// creates the module with its configuration XML and saved state, starts it, collects the data
// items it posts, keeps the state it saves, and shuts it down.
//
//   mono Microsoft.EnterpriseManagement.HealthService.exe <module assembly> <module type>
//        <configuration file> <seconds> [<state file>]
// runs the module for so many seconds, writes each posted data item's XML to standard output,
// and reads the saved state from the state file at start and writes it back at shutdown.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml;

namespace Microsoft.EnterpriseManagement.HealthService
{
    public sealed class MonitoringHost<TOutputDataType> : ModuleHost<TOutputDataType> where TOutputDataType : DataItemBase
    {
        readonly List<TOutputDataType> _dataItems = new List<TOutputDataType>();
        readonly TextWriter _output;

        public MonitoringHost(Type moduleType, string configuration, byte[] state, TextWriter output = null)
        {
            _output = output;
            using (var reader = XmlReader.Create(new StringReader(configuration)))
                try
                {
                    Module = (ModuleBase<TOutputDataType>)Activator.CreateInstance(moduleType, this, reader, state);
                }
                catch (TargetInvocationException e)
                {
                    throw e.InnerException;
                }
        }

        public ModuleBase<TOutputDataType> Module { get; private set; }

        /// <summary>The last state that the module saved.</summary>
        public byte[] State { get; private set; }

        public void Start()
        {
            Module.Start();
        }

        /// <summary>Shuts the module down and returns the state that it saved.</summary>
        public byte[] Shutdown()
        {
            Module.Shutdown();
            return State;
        }

        public override void PostOutputDataItem(TOutputDataType dataItem)
        {
            lock (_dataItems)
            {
                _dataItems.Add(dataItem);
                _output?.WriteLine(dataItem.GetItemXml());
                Monitor.PulseAll(_dataItems);
            }
        }

        public override void SaveState(byte[] state)
        {
            State = state;
        }

        /// <summary>Waits until the module has posted so many data items or the time is up; returns those posted.</summary>
        public IList<TOutputDataType> WaitForDataItems(int count, TimeSpan timeout)
        {
            var end = DateTime.UtcNow + timeout;
            lock (_dataItems)
            {
                while (_dataItems.Count < count && DateTime.UtcNow < end)
                    Monitor.Wait(_dataItems, end - DateTime.UtcNow);
                return _dataItems.ToList();
            }
        }
    }

    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.Error.WriteLine("usage: <module assembly> <module type> <configuration file> <seconds> [<state file>]");
                return 1;
            }
            var moduleType = Assembly.LoadFrom(args[0]).GetType(args[1], true);
            var dataType = moduleType.BaseType;
            while (!dataType.IsGenericType || dataType.GetGenericTypeDefinition() != typeof(ModuleBase<>))
                dataType = dataType.BaseType;
            var stateFile = args.Length > 4 ? args[4] : null;
            var state = stateFile != null && File.Exists(stateFile) ? File.ReadAllBytes(stateFile) : null;
            var hostType = typeof(MonitoringHost<>).MakeGenericType(dataType.GetGenericArguments());
            dynamic host = Activator.CreateInstance(hostType, moduleType, File.ReadAllText(args[2]), state, Console.Out);
            host.Start();
            Thread.Sleep(TimeSpan.FromSeconds(double.Parse(args[3], System.Globalization.CultureInfo.InvariantCulture)));
            byte[] saved = host.Shutdown();
            if (stateFile != null && saved != null)
                File.WriteAllBytes(stateFile, saved);
            return 0;
        }
    }
}
