/*
 * Defines the exceptions thrown when a monitor manager guard check fails. The base type passes
 * messages, inner exceptions and serialization data to AppException. The subtype keeps the target
 * that was already monitored and adds it to its resource message.
 */
using System;
using System.Runtime.Serialization;
using Cyleno.EMS.Common.Utils;

namespace Cyleno.EMS.Core
{
    [ Serializable ]
    public class MonitorManagerGuardException : AppException
    {
        /// <summary>
        /// Serialization constructor that hands the stored data to AppException when the exception
        /// is deserialized.
        /// </summary>
        protected MonitorManagerGuardException( SerializationInfo info, StreamingContext context ) : base( info, context ) {}

        public MonitorManagerGuardException( string message ) : base( message )
        {
        }

        public MonitorManagerGuardException( string message, Exception innerException ) : base( message, innerException )
        {
        }
    }

    [ Serializable ]
    public class TagetAlreadyMonitoredException : MonitorManagerGuardException
    {
        /// <summary>
        /// The target that was already being monitored when this exception was raised.
        /// </summary>
        public readonly Data.Model.Target Target;

        protected TagetAlreadyMonitoredException( SerializationInfo info, StreamingContext context ) : base( info, context ) {}

        public TagetAlreadyMonitoredException( Data.Model.Target target ) : base( Resources.TagetAlreadyMonitoredEx )
        {
            Target = target;
            // Passes the target, prefixed with "Target: ", to AppendMessage, so the offending
            // target shows up in the exception text.
            AppendMessage( StringExt.SaveConcat( "Target: ", Target ) );
        }
    }
}
