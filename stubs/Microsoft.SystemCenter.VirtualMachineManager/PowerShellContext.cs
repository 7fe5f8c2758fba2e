// Stand-in for the VMM console's PowerShell: scripts run asynchronously against the hosts of the
// VMM server that the console is connected to (Connect hands them in; the server itself is not
// here) and their results reach a callback on a worker thread. The cmdlet the code runs is
// Get-SCVMHost [-ID <guid>] [-ComputerName <name>]; any other command ends in an error.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.VirtualManager.Utils;

namespace Microsoft.SystemCenter.VirtualMachineManager.UIAddIns.PowerShell
{
    public delegate void PowerShellActionCallback<T>(IEnumerable<T> results, ErrorInfo error);

    public sealed class PowerShellContext
    {
        static PowerShellContext _instance;
        IEnumerable<Host> _hosts = Enumerable.Empty<Host>();

        /// <summary>Null until the console has connected to a VMM server.</summary>
        public static PowerShellContext GetInstance()
        {
            return _instance;
        }

        /// <summary>The console's part: connects to a VMM server holding these hosts (read on every script).</summary>
        public static PowerShellContext Connect(IEnumerable<Host> hosts)
        {
            var context = _instance ?? (_instance = new PowerShellContext());
            context._hosts = hosts;
            context.OnConnected?.Invoke(context, EventArgs.Empty);
            return context;
        }

        public event EventHandler OnConnected;

        public void ExecuteScript<T>(string script, PowerShellActionCallback<T> callback)
        {
            ThreadPool.QueueUserWorkItem(state =>
            {
                List<T> results;
                try
                {
                    results = Run(script).OfType<T>().ToList();
                }
                catch (Exception e)
                {
                    callback(new T[0], new ErrorInfo(e.Message));
                    return;
                }
                callback(results, null);
            });
        }

        IEnumerable<object> Run(string script)
        {
            var tokens = Regex.Matches(script, "\"[^\"]*\"|'[^']*'|\\S+").Cast<Match>().Select(m => m.Value.Trim('"', '\'')).ToList();
            if (tokens.Count == 0 || !string.Equals(tokens[0], "Get-SCVMHost", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("The term '" + tokens.FirstOrDefault() + "' is not recognized as the name of a cmdlet.");
            IEnumerable<Host> hosts = _hosts.ToList();
            for (var i = 1; i < tokens.Count; i += 2)
            {
                var value = i + 1 < tokens.Count ? tokens[i + 1] : throw new ArgumentException("Missing an argument for parameter " + tokens[i] + ".");
                switch (tokens[i].ToLowerInvariant())
                {
                    case "-id":
                        var id = Guid.Parse(value);
                        hosts = hosts.Where(h => h.ID == id);
                        break;
                    case "-computername":
                        hosts = hosts.Where(h => string.Equals(h.Name, value, StringComparison.OrdinalIgnoreCase));
                        break;
                    default:
                        throw new ArgumentException("A parameter cannot be found that matches parameter name '" + tokens[i] + "'.");
                }
            }
            return hosts.ToList();
        }
    }
}

namespace Microsoft.SystemCenter.VirtualMachineManager
{
    /// <summary>A virtualization host of the VMM server, as Get-SCVMHost returns it.</summary>
    public class Host
    {
        public Guid ID { get; set; }
        public string Name { get; set; }
        /// <summary>Bytes.</summary>
        public long TotalMemory { get; set; }
        /// <summary>MHz.</summary>
        public int ProcessorSpeed { get; set; }
        public int CoresPerCPU { get; set; }
        public int LogicalProcessorCount { get; set; }
    }
}

namespace Microsoft.VirtualManager.Utils
{
    public class ErrorInfo
    {
        public ErrorInfo(string problem)
        {
            Problem = problem;
        }

        public string Problem { get; private set; }
    }
}
