using System;
using System.Diagnostics;
using System.IO;
using System.Threading;


    /// <summary>
    /// Restart Service Management classes
    /// </summary>
namespace ixtaNex
{
    /// <summary>
    /// RestartService
    /// </summary>
    public static class RestartService
    {
        /// <summary>
        /// Prefix that tags every trace line written by this class.
        /// </summary>
        private const string TID = "RBOOT";
        private static string _reason = null;
        public static bool satelliteProcess = false;
        private static bool autoRestartEnabled = false;
    
        private static object obj = new object();

        /// <summary>
        /// Returns the reason of a restart that was requested but not yet carried out, or null when
        /// none is pending.
        /// </summary>
        public static string isScheduled() {
            return _reason;
        }

        /// <summary>
        /// Called by functions wishing to cause a service restart
        /// Will cause auto-restart to occur, if not already one is
        /// already occurring.
        /// </summary>
        /// <param name="reason">reason to restart, for logging/history</param>
        public static void requestRestart(string reason, string caller, bool now) {
            NTrace.post(0, TID, "Caller " + caller + " wants restart, " + reason);
            // When the AllowAutoRestart setting is absent it counts as true, so restarts are
            // allowed unless turned off explicitly.
            bool autorestart = RegistryAccess.getInstance().getBoolean("Collector/GlobalSettings", "AllowAutoRestart", true);
            if (!autorestart) return;
            // The reason is recorded before the satellite check so that a deferred request (now ==
            // false) can later be read back through isScheduled.
            _reason = reason;
            if (RestartService.satelliteProcess) {  // No restart program, terminate process
                NTrace.post(0, TID, "--+--+--+--+--+--+--+--+--+--+--+--+--+--+--");
                NTrace.post(0, TID, "Satellite process terminating: " + reason);
                NTrace.post(0, TID, "--+--+--+--+--+--+--+--+--+--+--+--+--+--+--");
                // The short pause gives the trace a chance to write the termination banner before
                // the process exits with code 1.
                Thread.Sleep(20);
                System.Environment.Exit(1);
            }

            // With now == false the request is only recorded; a caller has to invoke autoRestart
            // later.
            if (now)
                autoRestart(reason);
        }

        /// <summary>
        /// Called by functions wishing to cause a service restart
        /// Will cause auto-restart to occur, if not already one is
        /// already occurring.
        /// </summary>
        /// <param name="reason">reason to restart, for logging/history</param>
        public static void autoRestart(string reason) {
            Process restartProc;
            // The lock makes the check and the setting of autoRestartEnabled one step, so only the
            // first caller builds and starts the restart program; later callers log and return.
            lock(obj) {
                if (RestartService.autoRestartEnabled) {
                    NTrace.post(0, TID, "Service is already restarting.");
                    return;
                }
                NTrace.post(0, TID, "--+--+--+--+--+--+--+--+--+--+--+--+--+--+--");
                NTrace.post(0, TID, "Auto-restarting service: " + reason);
                NTrace.post(0, TID, "--+--+--+--+--+--+--+--+--+--+--+--+--+--+--");
                NTrace.tombstone("Auto-restarting service: " + reason);
                // Clears the pending reason so isScheduled no longer reports a restart once one is
                // under way.
                _reason = null;

                // Setup restart program
                string filename = Branding.getInstance().getWorkingDirectory() + "ServiceRestart.exe";

                // This check only logs; the launch below is still attempted, and a missing file
                // then fails in Start and lands in the catch.
                if (! File.Exists(filename)) {
                    NTrace.post(2, TID, "No restart program found, ignoring restart");
                }

                ProcessStartInfo psi = new ProcessStartInfo();
                psi.CreateNoWindow = true;
                psi.UseShellExecute = true;
                psi.FileName = filename;
                psi.Arguments = "";
                restartProc = new Process();
                restartProc.StartInfo = psi;
                // Set while still holding the lock, so a second caller that arrives during the
                // launch or the wait is turned away.
                RestartService.autoRestartEnabled = true;
            }
            try {
                restartProc.Start();
                // The helper is expected to stop this service during this wait, so reaching the
                // lines below means the restart did not happen.
                Thread.Sleep(30000);
                // autoRestartEnabled stays true after a failure, so every later autoRestart call
                // in this process returns at the guard.
                NTrace.error("SV044", TID, "Unexpected return from autoRestart");
                NTrace.tombstone("Unexpected return from autoRestart, restart of service failed, collector continuing");
            }
            catch(Exception e) {
                NTrace.error("SV045", TID, "Cannot launch restart pgm, " + NTrace.getMessage(e));
                NTrace.tombstone("Error in autoRestart, restart of service failed, collector continuing", NTrace.getMessage(e), e.StackTrace);
            }
        }
    }

}
