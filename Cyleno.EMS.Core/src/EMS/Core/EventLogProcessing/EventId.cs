/*
 * Defines event ids as long constants and maps each id back to its constant name. The static
 * constructor reflects over the public static fields once to fill a dictionary that TryParse
 * reads, so every lookup depends on that map being built without error.
 */
using System.Collections.Generic;
using System.Reflection;

namespace Cyleno.EMS.Core.EventLogProcessing
{
    public static class EventId
    {
        /// <summary>
        /// Private, so the reflection in the static constructor skips it; it is only used to derive
        /// GENERIC_ERROR.
        /// </summary>
        private const int _32BIT_LEN = 32;

        //Service related Id
        public const long SERVICE_START_SUCCESSFULLY = 1000;
        public const long SERVICE_STOP_SUCCESSFULLY = 1001;
        /// <summary>
        /// Ids are built by adding bit 31 and/or bit 30 to a base number; here 2147483648 +
        /// 1073741824 + 1002 = 3221226474, which exceeds int range and is why the constants are
        /// long.
        /// </summary>
        public const long SERVICE_START_ERROR = (1L << 31) + (1L << 30) + 1002;

        //License events
        public const long LICENSE_WILL_EXPIRE_ON = (1L << 31) + 1100;
        public const long LICENSE_EXPIRED = (1L << 31) + (1L << 30) + 1101;
        public const long LICENSE_EXCEEDED = (1L << 31) + 1102;
        public const long HV_LICENSE_IS_VALID = 1105;
        public const long HV_LICENSE_EXCEEDED = (1L << 31) + 1106;
        public const long NEW_LICENSE_INSTALLED_SUCCESSFULLY = 1103;
        public const long LICENSE_IS_VALID = 1104;

        //Collector registry events
        public const long COLLECTOR_WAS_REGISTERED = 1200;
        public const long COLLECTOR_WAS_UNREGISTERED = 1201;
        public const long COLLECTOR_BECAME_UNREACHABLE = 1203;

        public const long COLLECTOR_IS_UNREGISTERED = (1L << 30) + 1205;
        public const long COLLECTOR_HAS_RECOVERED = (1L << 30) + 1207;
        public const long NO_COLLECTORS_IN_MONITORINGGROUP = (1L << 30) + 1305;
        public const long CANNOT_UNREGISTER_LAST_ACTIVE_COLLECTOR = (1L << 30) + 1206;

        public const long CANNOT_START_MONITORING_THERE_ARE_NO_SUITABLE_COLLECTORS = (1L << 31) + 1300;
        public const long CREATE_MG_FAILED_ALREADY_EXIST = (1L << 31) + 1301;
        public const long CANNOT_RENAME_MG_ALREADY_EXISTS = (1L << 31) + 1302;
        public const long FAILED_TO_CHANGE_MG = (1L << 31) + (1L << 30) + 1303;
        public const long COLLECTOR_HAS_RECOVERED_AND_REJOINED_MG = (1L << 30) + 1304;

        //Target Monitoring events

        public const long TARGET_CONNECTION_RESTORED = (1L << 30) + 1400;
        public const long TARGET_CONNECTION_LOST = (1L << 31) + (1L << 30) + 1401;
        public const long TARGET_FAILED_TO_REMOVE = (1L << 31) + 1403;

        /// <summary>
        /// 32 * 50 = 1600, so this equals 2147483648 + 1073741824 + 1600 = 3221227072.
        /// </summary>
        public const long GENERIC_ERROR = (1L << 31) + (1L << 30) + _32BIT_LEN * 50;

        private static Dictionary<long, string> EventIdNamePair;

        static EventId()
        {
            EventIdNamePair = new Dictionary<long, string>();
            // Every public static field must be a long whose value is unique in the class: another
            // type fails the unboxing cast and a repeated value makes Add throw, and either one
            // fails type initialization.
            var fields = typeof(EventId).GetFields(BindingFlags.Static | BindingFlags.Public);
            for (int i = 0; i < fields.Length; i++)
                EventIdNamePair.Add((long)fields[i].GetValue(null), fields[i].Name);
        }

        internal static string TryParse(long eventid)
        {
            // Unknown ids yield string.Empty instead of an exception.
            if (EventIdNamePair.TryGetValue(eventid, out string value))
                return value;
            return string.Empty;
        }
    }
}
