using System;
using System.Threading;
using ixtaNex.FrontEnds;
using ixtaNex.Listeners;

namespace ixtaNex.Syslog
{
    /// <summary>
    /// The collector's syslog receiver: one SyslogListener on the UDP port of the registry value
    /// Collector/GlobalSettings\SyslogPort (514), whose packets a daemon thread parses and hands to
    /// the front ends. Started once; clearing IsServerRun only records that syslog was turned off
    /// (the listener itself follows EnableSyslog). The service's shutdown stops the listener.
    /// </summary>
    public class SyslogServer : ShutdownListener
    {
        private const string TID = "SYSSV";
        private static readonly SyslogServer _instance = new SyslogServer();
        private CircularQueue _queue;
        private SyslogListener _listener;

        public bool IsServerRun { get; set; }

        public static SyslogServer getInstance()
        {
            return _instance;
        }

        public void startServer(BaseFE frontEnds)
        {
            lock (this)
            {
                if (_listener == null)
                {
                    _queue = new CircularQueue("Syslog", 128);
                    _listener = new SyslogListener();
                    _listener.startListener(_queue, RegistryAccess.getInstance().getInt("Collector/GlobalSettings", "SyslogPort", 514));
                    Thread daemon = new Thread(() => dispatch(frontEnds));
                    daemon.Name = "SyslogServer: dispatch";
                    daemon.IsBackground = true;
                    daemon.Start();
                    Notify.addShutdownListener("SyslogServer", this, 5);
                }
                IsServerRun = true;
            }
        }

        public void shutdown()
        {
            lock (this)
            {
                if (_listener != null)
                {
                    _listener.shutdown();
                }
            }
        }

        private void dispatch(BaseFE frontEnds)
        {
            object[] packet;
            while ((packet = (object[])_queue.deQueue()) != null)
            {
                try
                {
                    frontEnds.eventSysLog(Parser.parsePacket((string)packet[0], (string)packet[1], (int)packet[2]));
                }
                catch (Exception e)
                {
                    NTrace.error("SL220", TID, "Syslog packet dropped, " + e.Message);
                }
            }
        }
    }
}
