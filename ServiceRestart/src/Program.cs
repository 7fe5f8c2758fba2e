/*
 * Restarts the Windows service LandaRia: a running service is stopped and polled once a second
 * until Stopped, then started, with each step logged under a prefix.
 */
using System;
using System.ServiceProcess;
using System.Reflection;
using System.Threading;

namespace ServiceRestart {
    internal class Program {
        static void Main(string[] args) {
            try {
                say("Version " + Assembly.GetExecutingAssembly().GetName().Version);
                ServiceController svc = new ServiceController("LandaRia");
                say ("Service " + svc.ServiceName + " status=" + svc.Status);
                if (svc.Status == ServiceControllerStatus.Running) {
                    say ("Stopping service " + svc.ServiceName);
                    svc.Stop();
                    // ServiceController caches Status, so the Refresh on each pass is needed or
                    // this loop would never see Stopped.
                    while (svc.Status != ServiceControllerStatus.Stopped) {
                        Thread.Sleep (1000);
                        Console.Write (".");
                        svc.Refresh();
                    }
                    Console.WriteLine (" " + DateTime.Now);
                }
                say ("Starting service " + svc.ServiceName);
                // Also reached when the service was not running; Start returns without waiting for
                // Running.
                svc.Start();
            } catch (Exception e) {
                say("Failed to restart service : " + e.ToString());
            }
        }

        private static void say(string msg) => Console.WriteLine("ServiceRestart: " + msg);
        
    }
}
