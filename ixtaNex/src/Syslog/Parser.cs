using System;
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using ixtaNex.Utils;

namespace ixtaNex.Syslog {
    /// <summary>
    /// This class is used to parse syslog messages.
    /// </summary>
    public static class Parser {
        /// <summary>
        /// Default priority for the syslog facility and severity.  Use user and notice.
        /// </summary>
        private const int DEFAULT_PRIORITY = 13;
        /// <summary>
        /// Format used both to render timestamps and to parse the header; it carries no year, so
        /// parsed times take the current year.
        /// </summary>
        private const string TIMESTAMP_FMT = "MMM dd HH:mm:ss";
        private static string[] SeverityDescription = 
		new string[] {"Emergency", "Alert", "Critical", "Error", "Warning", "Notice", "Info", "Debug"};
		private static string[] FacilityDescription = 
		new string[] {"Kernel", "User", "Mail", "Daemon", "Security / Authorization", 
			"SysLog", "Line printer subsystem", "News", "UUCP", "Clock", "Security / Authorization",
			"FTP", "NTP", "Log audit", "Log alert", "Clock", "Local0", "Local1", "Local2", "Local3",
			"Local4", "Local5", "Local6", "Local7"};

		/// <summary>
        /// This method is called from the listener when ever there is a syslog event.  It parses
        /// the event and constructs a syslog event class instance.  The syslog event class has all
        /// the fields defined in RFC 3164.
        /// </summary>
        /// <param name="rawBytes">The raw message associated with the event</param>
        /// <param name="ip">The senders ip</param>
        /// <param name="port">The senders port</param>
        /// <returns>A syslog event</returns>
        public static SyslogEvent parsePacket ( string rawBytes, string ip, int port) {
			SyslogEvent obj = new SyslogEvent ();
			obj.senderIP = ip;
			obj.nSenderPort = port;
			obj.senderPort = port.ToString();
			obj.time = DateTimeUtil.Now();
			obj.timeStamp = string.Format("{0:MMM dd HH:mm:ss}", obj.time);
			obj.rawMessage = rawBytes;
			obj.priority = DEFAULT_PRIORITY;
			obj.hostname = null;
			
            Regex re1 = new Regex("^<(\\d{1,3})>(.*)$");
			Match m1 = re1.Match(rawBytes);
			if (m1.Success && m1.Groups[1].Index == 1 ) {
                try {
                    int priority = int.Parse(m1.Groups[1].Value);
                    // Facility is priority divided by 8, e.g. <34> gives facility 4 and severity
                    // 2; values whose facility falls past the table keep the default of 13.
                    if ((priority >> 3) < FacilityDescription.Length) {
                        obj.priority = priority;
                    }
                } catch (Exception e) {
                    throw new ArgumentException ("parsePacket: Priority, " + e.Message);
                }
			}
			// Derived after the match so a missing or rejected priority still yields facility 1
			// (User) and severity 5 (Notice).
			obj.facility = obj.priority >> 3;
			obj.severity = (SysLogSeverity)(obj.priority & 7);
			obj.facilityDesc = FacilityDescription[obj.facility];
			obj.severityDesc = SeverityDescription[(int)obj.severity];
			// When the priority prefix does not match, group 2 is empty, so message and header
			// parsing both see an empty string.
			obj.message = m1.Groups[2].Value;
			
			parseHeader (obj, m1.Groups[2].Value);
			
            if (obj.hostname == null) {
                try {
                    // Runs only when no header set a hostname; a failed reverse lookup falls back
                    // to the sender address.
                    obj.hostname = Dns.GetHostEntry(obj.senderIP).HostName;
                } catch (Exception) {
                    obj.hostname = obj.senderIP;
                }
			}
			return obj;
		}
		
		private static void parseHeader ( SyslogEvent evt, string rawBytes) { 
			// Expects "Mmm dd hh:mm:ss host tag rest"; a single-digit day must be padded with a
			// space, e.g. "Jan  5".
			Regex re1 = new Regex("^([A-Za-z]{3}) (\\d{2}| \\d) (\\d{2}):(\\d{2}):(\\d{2}) ([A-Za-z0-9.]*) ([A-Za-z0-9]*) (.*)$");
			Match m1 = re1.Match(rawBytes);
			if (m1.Success && m1.Groups.Count == 9) {
                try {
				    string timeString = string.Format("{0} {1} {2}:{3}:{4}", 
					    m1.Groups[1].Value, 
                        m1.Groups[2].Value.Trim().PadLeft(2, '0'), 
                        m1.Groups[3].Value, 
                        m1.Groups[4].Value, 
                        m1.Groups[5].Value);

				    IFormatProvider culture = new CultureInfo("en-US", true);
				    // A space-padded day such as " 5" is zero-padded above so that "dd" in
				    // ParseExact accepts it.
				    evt.time = DateTime.ParseExact(timeString, TIMESTAMP_FMT, culture);
                } catch (Exception) {
                    evt.time = DateTimeUtil.Now();
                }
				evt.timeStamp = string.Format("{0:MMM dd HH:mm:ss}", evt.time); 
				evt.message = m1.Groups[8].Value;
				if (m1.Groups[6].Value.Length > 0) {
					evt.hostname = m1.Groups[6].Value;
				}
			}
			if (m1.Success) {
				// The last group is the text after the tag, which may carry an "Original Address="
				// prefix naming the relayed sender.
				parseAddress (evt, m1.Groups[m1.Groups.Count -1].Value);
			} else {
				parseAddress (evt, rawBytes);
			}
		}
		private static bool parseAddress ( SyslogEvent evt, string rawBytes) {
			// Replaces the sender IP with the address from the prefix; the rest of the text is not
			// kept.
			Regex re1 = new Regex("^Original Address=([0-9.]*) (.*)$");
			Match m1 = re1.Match(rawBytes);
			if (m1.Success) {
				evt.senderIP = m1.Groups[1].Value;
			}
			return true;
		}
	}
}
