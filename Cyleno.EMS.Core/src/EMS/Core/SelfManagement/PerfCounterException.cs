/*
 * Defines a serializable exception for performance-counter failures, whose constructors pass their
 * arguments unchanged to AppException.
 */
using System;
using System.Runtime.Serialization;

using Cyleno.EMS.Common.Utils;

namespace Cyleno.EMS.Core.SelfManagement
{
	 [Serializable]
	 public class PerfCounterException : AppException
	 {
		 /// <summary>
		 /// Used when a serialized instance is rebuilt, so the base class can restore its stored
		 /// state.
		 /// </summary>
		 protected PerfCounterException(SerializationInfo info, StreamingContext context) :
			 base(info, context)
		 {
		 }

		 public PerfCounterException(string message) :
			 base(message)
		 {
		 }

		 public PerfCounterException(string message, Exception innerException) :
			 base(message, innerException)
		 {
		 }
	 }
}
