/*
 * Measures elapsed time with a Stopwatch and turns a TimeSpan into readable text. Begin returns a
 * value whose stopwatch is already running, and GetInterval stops it and captures Elapsed. Once
 * stopped, repeated calls return the same span. A default-constructed value has no stopwatch, so
 * GetInterval on it throws InvalidOperationException.
 */
using System;
using System.Diagnostics;
using System.Text;

namespace Cyleno.EMS.Common.Logging
{
    public struct TimeInterval
    {
        public static TimeInterval Begin()
        {
            TimeInterval ti = new TimeInterval();
            ti.Start();
            return ti;
        }

        public TimeSpan GetInterval()
        {
            Stop();
            return interval;
        }

        public string GetIntervalAsString()
        {
            return TimeSpan2ReadableString( GetInterval() );
        }

        private void Start()
        {
            m_sw = Stopwatch.StartNew();
        }

        private void Stop()
        {
            if( m_sw == null )
                throw new System.InvalidOperationException();

            m_sw.Stop();
            interval = m_sw.Elapsed;
        }

        /// <summary>
        /// Splits TimeSpan.ToString output on ':' and '.', strips leading zeros from each part and
        /// drops parts that end up empty. For example, 1.02:03:04.5 gives "1 days 2 h 3 min
        /// 4.5000000 sec" and 00:00:00.25 gives "0.2500000 sec".
        /// </summary>
        public static string TimeSpan2ReadableString( TimeSpan timeSpan )
        {
            StringBuilder str = new StringBuilder();

            string[] tsSplitted = timeSpan.ToString().Split( new char[] { ':' } );
            string days = null;
            string hours = null;
            string minutes = null;
            string seconds = null;

            if( tsSplitted.Length == 3 )
            {
                string[] hoursDays = tsSplitted[ 0 ].Split( new char[] { '.' } );
                if( hoursDays.Length == 2 )
                {
                    days = hoursDays[ 0 ];
                    hours = hoursDays[ 1 ].TrimStart( new char[] { '0' } );
                }
                else
                {
                    hours = hoursDays[ 0 ].TrimStart( new char[] { '0' } );
                }

                minutes = tsSplitted[ 1 ].TrimStart( new char[] { '0' } );

                seconds = tsSplitted[ 2 ];
                // Keeps one zero before the fraction, so "00.2500000" becomes "0.2500000" rather
                // than ".2500000". A bare "00" becomes "0", so a zero span prints "0 sec".
                if( seconds.StartsWith( "00", true, System.Globalization.CultureInfo.CurrentCulture ) )
                {
                    seconds = "0" + seconds.Substring( 2 );
                }
                else
                {
                    seconds = seconds.TrimStart( new char[] { '0' } );
                }
            }

            if( days != null && days.Length > 0 )
                str.Append( days + @" days " );

            if( hours != null && hours.Length > 0 )
                str.Append( hours + @" h " );

            if( minutes != null && minutes.Length > 0 )
                str.Append( minutes + @" min " );

            if( seconds != null && seconds.Length > 0 )
                str.Append( seconds + @" sec" );

            return str.ToString();
        }


        /// <summary>
        /// Null until Start runs, which is what Stop checks for.
        /// </summary>
        private Stopwatch m_sw;

        TimeSpan interval;
    }
}
