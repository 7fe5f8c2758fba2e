/*
 * Classifies why a connection to a management server failed.
 */
namespace Cyleno.ZentaRia.HyperV
{
	public enum ManagementServerConnectionError
	{
		ManagementServerUnknownError,
		ManagementServerNotRunning,
		ManagementServerUnauthorizedAccess
	}
}
