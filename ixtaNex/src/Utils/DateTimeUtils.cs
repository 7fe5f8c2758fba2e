/*
 * Supplies the current local and UTC time as delegates chosen once in the static constructor;
 * local time comes from the Windows GetLocalTime call through NativeTime, or from DateTime.Now on
 * Mono.
 */
using System;
using System.Runtime.InteropServices;

namespace ixtaNex.Utils
{
    public static class DateTimeUtil
    {
        /// <summary>
        /// The setter is private, so only the static constructor assigns it; callers invoke it as
        /// DateTimeUtil.Now().
        /// </summary>
        public static Func<DateTime> Now { get; private set; }

        public static Func<DateTime> UtcNow { get; private set; }

        static DateTimeUtil()
        {
            // Held as delegates so callers always go through one source of current time.
            // Platform adaptation: kernel32 does not exist on Mono, where the framework's clock
            // gives the same local time.
            if (Type.GetType("Mono.Runtime") != null)
                Now = () => DateTime.Now;
            else
                Now = () => NativeTime.Now;
            UtcNow = () => DateTime.UtcNow;
        }
    }

    internal static class NativeTime
    {
        [DllImport("kernel32.dll")]
        private static extern void GetLocalTime(out SYSTEMTIME lpSystemTime);

        internal static DateTime Now
        {
            get
            {
                SYSTEMTIME now;
                NativeTime.GetLocalTime(out now);
                return now.ToDateTime(DateTimeKind.Local);
            }
        }

        /// <summary>
        /// Field order and 16-bit size match the native SYSTEMTIME layout that GetLocalTime fills,
        /// so reordering or resizing a field corrupts the result.
        /// </summary>
        internal struct SYSTEMTIME
        {
            [MarshalAs(UnmanagedType.U2)]
            public short Year;
            [MarshalAs(UnmanagedType.U2)]
            public short Month;
            [MarshalAs(UnmanagedType.U2)]
            public short DayOfWeek;
            [MarshalAs(UnmanagedType.U2)]
            public short Day;
            [MarshalAs(UnmanagedType.U2)]
            public short Hour;
            [MarshalAs(UnmanagedType.U2)]
            public short Minute;
            [MarshalAs(UnmanagedType.U2)]
            public short Second;
            [MarshalAs(UnmanagedType.U2)]
            public short Milliseconds;

            /// <summary>
            /// DayOfWeek is not used; the other seven fields, milliseconds included, become a
            /// DateTime with the given kind, which Now passes as Local.
            /// </summary>
            public DateTime ToDateTime(DateTimeKind kind)
            {
                DateTime result = new DateTime(Year, Month, Day, Hour, Minute, Second, Milliseconds, kind);
                return result;
            }
        }
    }
}
