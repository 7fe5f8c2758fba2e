/*
 * Holds one trace entry's severity, text, category, thread id and timestamp in readonly fields and
 * renders it as a single log line. FormatTrace builds "timestamp [tid] label category message",
 * and a failure while formatting comes back as error text instead of an exception. ToString gives
 * a short bracketed form of severity, category and message.
 */
using System;

namespace Cyleno.EMS.Common.Logging
{
    /// <summary>
    /// kinda store => simple object to accumulate trace context for future save
    /// </summary>
    internal struct TraceMessage
    {
        public readonly Severity Severity;
        public readonly string Message;
        public readonly string Category;
        public readonly int ThreadId;
        public readonly DateTime Timestamp;

        public TraceMessage( Severity severity, string message, string category, int threadId, DateTime timestamp )
        {
            Severity  = severity;
            Message   = message;
            ThreadId  = threadId;
            Timestamp = timestamp;
            // A null category becomes empty so the padding loop in FormatTrace can read its
            // Length.
            Category  = ( category == null ) ? string.Empty : category;
        }

        public string FormatTrace()
        {
            try
            {
                // The thread id is cut to its last four digits and zero-padded, e.g. 7 gives
                // "0007" and 123456 gives "3456".
                string tid = Convert.ToString( ThreadId % 10000 );
                while( tid.Length < 4 ) tid = "0" + tid;

                string sevLabel = null;
                // Only Error gets a prefix; every other severity adds nothing before the category.
                switch( Severity )
                {
                    case Severity.Error:
                    {
                        sevLabel = "*++";
                        break;
                    }
                }

                // Categories under five characters are right-padded with spaces so messages line
                // up, e.g. "IO" becomes "IO   ". Longer ones are kept whole.
                string cat = Category;
                while( cat.Length < 5 ) cat = cat + " ";

                return ( Timestamp.ToString( "yyyy-MM-dd HH:mm:ss.fff" ) +
                         " [" +
                         tid +
                         "] " +
                         ( ( sevLabel != null ) ? sevLabel : string.Empty ) +
                         cat +
                         " " +
                         Message );
            }
            catch( Exception ex )
            {
                return this.GetType().FullName + ":FormatTrace failed due an error ->" + ex.Message;
            }
        }

        public override string ToString()
        {
            return "[" + Severity + ":" + Category + ":" + Message + "]";
        }
    }
}
