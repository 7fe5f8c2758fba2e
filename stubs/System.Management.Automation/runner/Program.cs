// Command-line host of the PowerShell engine stand-in (see ../Runspaces/Runner.cs):
//   PSRunner.exe <module.dll> <script>
// loads the binary module, runs the script in one session, prints what it writes as PowerShell
// shows it (Runner.Format); warnings, verbose text, errors and prompts go to the error stream,
// answers are read from the input.
// Exits with 1 when a command wrote an error.
using System.Reflection;

namespace System.Management.Automation.Runspaces
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: PSRunner.exe <module.dll> <script>");
                return 2;
            }
            var runner = new Runner(Assembly.LoadFrom(args[0]));
            runner.Format(runner.Invoke(string.Join(" ", args, 1, args.Length - 1)), Console.Out);
            return runner.Errors.Count == 0 ? 0 : 1;
        }
    }
}
