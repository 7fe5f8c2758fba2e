using System;

namespace ixtaNex
{
    /// <summary>
    /// Syslog event received from a remote host.
    /// </summary>
    [Serializable]
    public class SyslogEvent
    {
        /// <summary>
        /// Host name which recived this event from remote host(Virtual Machine).
        /// </summary>
        public string hostname = "";

        /// <summary>
        /// flag to check whether IP resolved or not.
        /// </summary>
        public bool fInternal;

        /// <summary>
        /// IP address of sender 
        /// </summary>
        public string senderIP;

        /// <summary>
        /// Port of sender
        /// </summary>
        public int nSenderPort;

        /// <summary>
        /// Port of sender, String variable is for OV
        /// </summary>
        public string senderPort;

        /// <summary>
        /// Content of syslog message "(.*)" will be deleted in this variable.
        /// </summary>
        public string message;

        /// <summary>
        /// Syslog time stamp (e.g. [Apr 30 18:41:26])
        /// </summary>
        public string timeStamp;

        /// <summary>
        /// Raw message recived from sender
        /// </summary>
        public string rawMessage;

        /// <summary>
        /// Syslog priority
        /// </summary>
        public int priority;

        /// <summary>
        /// Severity to relay
        /// </summary>
        public SysLogSeverity severity;

        /// <summary>
        /// Severity description
        /// </summary>
        public string severityDesc;

        /// <summary>
        /// Facility number
        /// </summary>
        public int facility;

        /// <summary>
        /// Facility description
        /// </summary>
        public string facilityDesc;

        /// <summary>
        /// Time in DateTime type
        /// </summary>
        public DateTime time;

        /// <summary>
        /// Syslog tag(e.g. ESX->hostd)
        /// </summary>
        public string tag;
    }
}
