using System;
using Cyleno.EMS.ClientAPI;

#region

#endregion

namespace Cyleno.EMS.ClientApi.Ext.View
{
	/// <summary>
	///     Helps to keep throws, arguments checks and error messages in one place.
	/// </summary>
	internal static class ThrowHelper
	{
		/// <summary>
		///     Throw an exception reporting about incorrect node type when trying to access node's data.
		/// </summary>
		/// <param name="expectedType">A type of node which is expected by a user.</param>
		/// <param name="actualType">A type of node which user got in fact.</param>
		public static void ThrowUnexpectedNodeType(string expectedType, string actualType)
		{
			// Raised as ArgumentException because the node passed to a wrapper constructor has the
			// wrong type.
			throw new ArgumentException(string.Format(Properties.Resources.UnexpectedNodeType, expectedType, actualType));
		}

		/// <summary>
		///     Throws exception in case when progrem asks the server for unexpected monitoring target.
		/// </summary>
		/// <param name="instanceName">The monitoring target name.</param>
		public static void ThrowClApiMonitoringTargetInstanceNotFound(string instanceName)
		{
			// Each not-found helper always throws; callers still write a return after the call
			// because the compiler cannot see that.
			throw new ClApiException<InstanceNotFound>(new InstanceNotFound(instanceName),
				Properties.Resources.ClApiMonTargetInstanceNotFound);
		}

		/// <summary>
		///     Throws exception in case when progrem asks the server for unexpected collecor.
		/// </summary>
		/// <param name="instanceName">The collector identifier.</param>
		public static void ThrowClApiCollectorInstanceNotFound(string instanceName)
		{
			throw new ClApiException<InstanceNotFound>(new InstanceNotFound(instanceName),
				Properties.Resources.ClApiCollectorInstanceNotFound);
		}

		/// <summary>
		///     Throws an exception in case when program asks the server for unexpected monitoring group name.
		/// </summary>
		/// <param name="instanceName">The monitoring group name.</param>
		public static void ThrowClApiMonGroupInstanceNotFound(string instanceName)
		{
			throw new ClApiException<InstanceNotFound>(new InstanceNotFound(instanceName),
				Properties.Resources.ClApiMonGroupInstanceNotFound);
		}

		/// <summary>
		///     Throws an exception in case when a user asks for a server to find a method which doesn't exist.
		/// </summary>
		/// <param name="methodName">A method name to find</param>
		public static void ThrowClApiMethodNotFound(string methodName)
		{
			// The second MethodNotFound argument is always 0 here.
			throw new ClApiException<MethodNotFound>(new MethodNotFound(methodName, 0),
				Properties.Resources.ClApiMethodNotFound);
		}

		/// <summary>
		///     Throws out exception in case when provided argumen is null or empty.
		/// </summary>
		/// <param name="arg">An argument to check.</param>
		/// <param name="argumentName">A name of method argument.</param>
		internal static void CheckArgumenNotEmptyOrNull(string arg, string argumentName)
		{
			if (string.IsNullOrEmpty(arg))
			{
				throw new ArgumentException(string.Format(Properties.Resources.ArgNotNullOrEmpty, argumentName));
			}
		}

		/// <summary>
		///     Throws an exception in case when program asks the server for unexpected HyperV server using ID.
		/// </summary>
		/// <param name="id">A Guid identifier of the HyperV server.</param>
		public static void ThrowClApiHypervServerInstanceNotFound(string id)
		{
			// The id is carried in the InstanceNotFound payload, and the resource text is the
			// message.
			throw new ClApiException<InstanceNotFound>(new InstanceNotFound(id),
				Properties.Resources.ClApiHypervServerInstanceNotFound);
		}
	}
}
