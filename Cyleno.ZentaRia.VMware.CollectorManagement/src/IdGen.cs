/*
 * Hands out increasing ids starting at 1, with a separate counter for each type argument.
 */
using System.Threading;

namespace Cyleno.ZentaRia.VMware.CollectorManagement
{
	public sealed class IdGen<T>
	{
		private static int id;

		public static int GetId()
		{
			return Interlocked.Increment(ref id);
		}
	}
}
