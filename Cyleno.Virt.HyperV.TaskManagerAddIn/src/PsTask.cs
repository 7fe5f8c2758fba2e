/*
 * Runs one PowerShell command through the shared PowerShellContext and passes its results to a
 * typed callback, reissuing the command while it returns nothing and retries remain. The
 * constructor throws when no shell instance exists.
 */
using System;
using System.Collections.Generic;
using Microsoft.SystemCenter.VirtualMachineManager.UIAddIns.PowerShell;
using Microsoft.VirtualManager.Utils;
using System.Linq;

namespace Cyleno.Virt.HyperV.TaskManagerAddIn
{
    class PsTask<T> where T : class
    {
        private readonly PowerShellActionCallback<T> _callBack;
        private long _retry;
        private readonly string _cmd;

        public PsTask(PowerShellActionCallback<T> callBack, long retry, string cmd)

        {
            _callBack = callBack;
            _retry = retry;
            _cmd = cmd;
            PowerShellCheck();
        }

        private static void PowerShellCheck()
        {
            if (PowerShellContext.GetInstance() == null)
            {
                throw new Exception("Cannot connect to SCVMM shell");
            }
        }

        public void Start()
        {
            PowerShellContext.GetInstance().ExecuteScript<T>(_cmd, PsCallback);
        }

        private void PsCallback(IEnumerable<T> results, ErrorInfo error)
        {
            var objects = results as T[] ?? results.ToArray();
            // With retry 2, empty results rerun the command at most twice more; the callback then
            // receives the third result, even if it is empty, together with its error.
            if (!objects.Any() && System.Threading.Interlocked.Read(ref _retry) > 0)
            {
                System.Threading.Interlocked.Decrement(ref _retry);
                Start();
                return;
            }
            _callBack(objects, error);
        }
    }
}
