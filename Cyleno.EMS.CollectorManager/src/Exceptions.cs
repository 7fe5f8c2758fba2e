/*
 * Defines a serializable exception hierarchy: a base type whose constructors take a message either
 * as-is or built with string.Format, and three sealed subclasses whose messages come from resource
 * strings.
 */
using System;

namespace Cyleno.EMS.CollectorManager
{
	[Serializable]
	public class LsException : Exception
	{
		/// <summary>
		/// Protected so the private deserialization constructors of the subclasses can chain
		/// through it to Exception.
		/// </summary>
		protected LsException(
			System.Runtime.Serialization.SerializationInfo info,
			System.Runtime.Serialization.StreamingContext context)
			: base(info, context)
		{
		}

		public LsException(string message)
				: base(message)
		{
		}

		/// <summary>
		/// The inner exception comes first here, the reverse of Exception's own argument order.
		/// </summary>
		public LsException(Exception innerException, string message)
			: base(message, innerException)
		{
		}

		/// <summary>
		/// If the format names an index beyond args, string.Format throws a FormatException while
		/// this exception is being built.
		/// </summary>
		public LsException(string format, params object[] args)
			: base(string.Format(format, args))
		{
		}

		public LsException(Exception innerException, string format, params object[] args)
			: base(string.Format(format, args), innerException)
		{
		}
	}

	[Serializable]
	public sealed class AccessDeniedException : LsException
	{
		/// <summary>
		/// Fills the resource's format items with user and an empty error text, the same as the
		/// two-argument overload with error "".
		/// </summary>
		public AccessDeniedException(string user)
			: base(Properties.Resources.AccessDenied, user, string.Empty)
		{
		}
		public AccessDeniedException(string user, string error)
			: base(Properties.Resources.AccessDenied, user, error)
		{
		}

		private AccessDeniedException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
			: base(info, context)
		{
		}
	}

	[Serializable]
	public sealed class EvaliationFinishedException : LsException
	{
		/// <summary>
		/// The resource text goes through the single-string overload, so it is not formatted.
		/// </summary>
		public EvaliationFinishedException()
			: base(Properties.Resources.LicenseEvalFinished)
		{
		}

		private EvaliationFinishedException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
			: base(info, context)
		{
		}
	}

	[Serializable]
	public sealed class ExpirationDateElapsedException : LsException
	{
		public ExpirationDateElapsedException()
			: base(Properties.Resources.LicenseExpirationElapsed)
		{
		}

		private ExpirationDateElapsedException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
			: base(info, context)
		{
		}
	}
}
