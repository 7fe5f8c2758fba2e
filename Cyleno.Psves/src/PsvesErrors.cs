/*
 * Central factory for the PowerShell ErrorRecord objects the cmdlets report: each method pairs an
 * exception with a fixed error id, a category and a target object. Nested classes group the
 * records for ClientAPI connections and for particular cmdlets. Scripts that filter on error ids
 * depend on these id strings staying the same.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using System.Security;

using Cyleno.EMS.ClientAPI;
using System.IO;

namespace Cyleno.Psves
{
	internal static class PsvesErrors
	{
		
		/// <summary>
		/// The optional error becomes the inner exception, and no target object is attached.
		/// </summary>
		internal static ErrorRecord CannotTestConnectionsTooManyTargetsSpecified(Exception error = null)

		{

			return new ErrorRecord(new InvalidOperationException(Resources.TooManyTargetsSpecified, error)

				, "TooManyTargetsSpecified"

				, ErrorCategory.InvalidOperation

				, null);

		}


		/// <summary>
		/// The verification exception is passed as the target object, not as the inner exception;
		/// its message goes into the resource text.
		/// </summary>
		internal static ErrorRecord ClientVerificationFailed(ClientVerificationFailedException ex)
		{
			var error = new InvalidOperationException(string.Format(Resources.LicenseClientVerificationFailed, ex.Message));
			return new ErrorRecord(error, "ClientVerificationFailed", ErrorCategory.PermissionDenied, ex);
		}

		internal static class ClApi
		{
			
			internal static ErrorRecord OpenConnectionFailed(VesConnection conn, Exception cause)

			{

				// The category depends on the cause: an UnauthorizedAccessException yields
				// PermissionDenied and anything else OpenError, with the connection as the target.
				var err = new ClApiOpenConnectionException(conn, cause);

				return new ErrorRecord(err

					, "ClApiOpenConnectionFailed"

					, (cause is UnauthorizedAccessException) ? ErrorCategory.PermissionDenied : ErrorCategory.OpenError

					, conn);

			}


			/// <summary>
			/// Wraps the cause in a connection-lost exception and files it under CloseError.
			/// </summary>
			internal static ErrorRecord ConnectionLost(VesConnection conn, Exception cause)
			{
				return new ErrorRecord(new ClApiConnectionLostException(conn, cause)
					, "ClApiConnectionLost"
					, ErrorCategory.CloseError
					, conn
				);
			}

			

			/// <summary>
			/// Reuses the caller's exception and targets its ObjectName; the id differs from the
			/// one ObjectNotFound below uses, which is ClApi_InstanceNotFound.
			/// </summary>
			internal static ErrorRecord MakeErrorRecord(ClApiObjectNotFoundException err)

			{

				return new ErrorRecord(err

					, "ClApi_ObjectNotFound"

					, ErrorCategory.ObjectNotFound

					, err.ObjectName);

			}



			/// <summary>
			/// Builds the not-found exception from the instance and provider names and targets the
			/// ObjectName that exception exposes.
			/// </summary>
			internal static ErrorRecord ObjectNotFound(string instanceName, string providerName)
			{
				var clApiObjEx = new ClApiObjectNotFoundException(instanceName, providerName);
				return new ErrorRecord(clApiObjEx
					, "ClApi_InstanceNotFound"
					, ErrorCategory.ObjectNotFound
					, clApiObjEx.ObjectName
				);
			}

		
			/// <summary>
			/// Targets the name of the property whose value failed validation, under InvalidData.
			/// </summary>
			internal static ErrorRecord MakeErrorRecord(ClApiPropertyValueValidationException err)

			{

				return new ErrorRecord(err

					, "ClApi_PropertyInvalidData"

					, ErrorCategory.InvalidData

					, err.PropertyName);

			}

		}


		/// <summary>
		/// Expired and not-operational connections share the OpenError category but have separate
		/// ids.
		/// </summary>
		internal static ErrorRecord ConnectionIsExpired(VesConnection conn)
		{
			return new ErrorRecord(new InvalidOperationException(Resources.ConnectionExpired)
				, "ConnectionExpired"
				, ErrorCategory.OpenError
				, conn
			);
		}
		
		internal static ErrorRecord ConnectionIsNotOperational(VesConnection conn)
		{
			return new ErrorRecord(new InvalidOperationException(Resources.ConnectionNotOperational)
				, "ConnectionNotOperational"
				, ErrorCategory.OpenError
				, conn
			);
		}

		/// <summary>
		/// The message is formatted from the node's monitoring group and path; this record and the
		/// VMware-server variant below share one error id and differ in their target.
		/// </summary>
		internal static ErrorRecord FailedToEnableMonitoringNoCollectorsInMonitoringGroup(TopologyNode node)
		{

			return new ErrorRecord(new InvalidOperationException(
					string.Format(Resources.CannotEnableMonitroingNoCollectors, node.Data.MonitoringGroup, node.Path)
					, null)

				, "CannotEnableMonitroingNoCollectors"

				, ErrorCategory.InvalidOperation

				, node);

		}
		
		internal static ErrorRecord FailedToEnableMonitoringForVMwareServerNoCollectors(string monitoringTarget, string monGroup)
		{

			return new ErrorRecord(new InvalidOperationException(
					string.Format(Resources.CannotEnableMonitroingNoCollectorsForVMwareServer, monitoringTarget, monGroup)
					, null)

				, "CannotEnableMonitroingNoCollectors"

				, ErrorCategory.InvalidOperation

				, monitoringTarget);

		}

		internal static class AddVMwareServerCmdler
		{

			/// <summary>
			/// The whole list of targets becomes the target object, not a single name.
			/// </summary>
			internal static ErrorRecord VMwareServerAlreadyExist(IList<string> monitoringTargets)
			{
				return new ErrorRecord(
					new InvalidOperationException(Resources.VMwareServerAlreadyExist),
					"VMwareServerAlreadyExist",
					ErrorCategory.InvalidOperation,
					monitoringTargets);
			}

			/// <summary>
			/// The failure's message is placed in the text, and the failure itself is kept as the
			/// inner exception.
			/// </summary>
			internal static ErrorRecord FailedAddVMwareServer(string monitoringTarget, Exception error)
			{
				return new ErrorRecord(
					new InvalidOperationException(string.Format(Resources.FailedAddVMwareServer, monitoringTarget, error.Message), error),
					"FailedAddVMwareServer",
					ErrorCategory.InvalidOperation,
					monitoringTarget);
			}
		}

		/// <summary>
		/// Category and target are passed through unchanged; only the id is fixed.
		/// </summary>
		internal static ErrorRecord UnknownError(Exception err, ErrorCategory errCategory, object targetObj)
		{
            return new ErrorRecord(

                err,

                "Psves_UnknownError",

                errCategory,

                targetObj);
        }
		
		internal static class InstallLicenseCmdlet
		{
			internal static ErrorRecord FileReadError(Exception error, string filePath)
			{
				// SecurityException and UnauthorizedAccessException become PermissionDenied and
				// other failures ReadError; the original exception is used directly, without
				// wrapping.
				var errorCategory = error is SecurityException || error is UnauthorizedAccessException

					? ErrorCategory.PermissionDenied

					: ErrorCategory.ReadError;

				return new ErrorRecord(error, "FileReadError", errorCategory, filePath);
			}
			
			
			internal static ErrorRecord FileNotFound(string filePath)
			{
				// The FileNotFoundException gets a null message and the path as its file name, and
				// the record is filed as InvalidArgument.
				return new ErrorRecord(new FileNotFoundException(null, filePath), "FileNotFound", ErrorCategory.InvalidArgument, filePath);
			}

			internal static ErrorRecord FileSizeTooLarge(string filePath, long actualSizeBytes)
			{
				// The actual byte count is appended to the resource text, so a 2,048,000-byte file
				// ends the message with 2048000.
				return new ErrorRecord(new Exception(Resources.InstallLicenseCmdletFileSizeTooLarge + actualSizeBytes),
					"FileSizeTooLarge", ErrorCategory.InvalidData, filePath);
			}
		}
	}
}
