/*
 * Pairs a target with an ordinal, a settings string, an optional version and one status string
 * plus timestamp for each status source. setStatus writes the slot indexed by the statusType value
 * and stamps the time when the value changes. Clone builds a new object and copies the status and
 * timestamp arrays. CompareTo orders instances by ordinal. ToString joins every status that is set
 * and shows the newest update time among them.
 */
using System;

using ixtaNex.Utils;

namespace ixtaNex.Collectors
{
    /// <summary>
    /// A target plus an "ordinal" value that indicates the order in which
    /// this target has been added to the system. Targets are sorted by
    /// the ordinal.
    /// </summary>
    public class FullTarget : ICloneable, IComparable
    {
        /// <summary>
        /// This must equal the number of statusType members, because each member's integer value
        /// indexes status and lastUpdate.
        /// </summary>
        private const int NUMSTATUS = 3;

        public Target target;
        public int ordinal;
        public string settings;
        public string typeId;
        public string version;

        public enum statusType
        {
            m,
            e,
            ssh,
        };

        public string[] status;
        public DateTime[] lastUpdate;

        public FullTarget(Target target, int ordinal, string settings)
        {
            this.target = target;
            this.ordinal = ordinal;
            this.settings = settings;
            this.typeId = target.typeId;
            this.version = null;
            this.status = new string[NUMSTATUS];
            this.lastUpdate = new DateTime[NUMSTATUS];
        }

        public int getOrdinal()
        {
            return ordinal;
        }

        public void setStatus(string newStatus, statusType source)
        {
            // Setting the same non-null value again leaves lastUpdate unchanged, but any write to
            // a null slot stamps the time.
            if (status[(int)source] == null || status[(int)source] != newStatus)
            {
                status[(int)source] = newStatus;
                lastUpdate[(int)source] = DateTimeUtil.Now();
            }
        }

        public void setVersion(string version)
        {
            this.version = version;
        }

        public string getStatus(statusType source)
        {
            return status[(int)source];
        }

        object ICloneable.Clone()
        {
            // The clone shares the same Target reference, but its status and timestamp arrays are
            // separate, so a later setStatus on either object doesn't affect the other.
            FullTarget clone = new FullTarget(target, ordinal, settings);
            clone.setVersion(version);
            for (int i = 0; i < NUMSTATUS; ++i)
            {
                clone.status[i] = this.status[i];
                clone.lastUpdate[i] = this.lastUpdate[i];
            }
            return clone;
        }

        int IComparable.CompareTo(Object obj)
        {
            // A null or non-FullTarget argument throws from the cast or field access.
            return this.ordinal.CompareTo(((FullTarget)obj).ordinal);
        }

        public override String ToString()
        {
            string statusString = null;
            // This is the starting floor for the newest timestamp, and it is what gets printed
            // when no status is set.
            DateTime mostRecentDate = DateTimeUtil.Now().AddYears(-10);
            string[] sourceString = { "M", "E", "SSH" };

            for (int i = 0; i < NUMSTATUS; ++i)
            {
                if (status[i] != null)
                {
                    if (statusString == null)
                        statusString = "";
                    else
                        statusString += "/";
                    // For example, with m set to "up" and ssh set to "down", this builds
                    // "up-M/down-SSH".
                    statusString += status[i] + "-" + sourceString[i];

                    if (lastUpdate[i] > mostRecentDate)
                        mostRecentDate = lastUpdate[i];
                }
            }
            if (statusString == null)
                statusString = "unknown";

            // A version, when set, replaces the "type: " text built from typeId.
            return String.Format("[{0}] {1}, {2}, status: {3} {4:MMM dd HH:mm:ss}", settings, target.hostname + ":" + target.port, version == null ? "type: " + typeId : version, statusString, mostRecentDate);
        }
    }
}
