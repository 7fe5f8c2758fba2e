/*
 * Shared constants: the name of the balance maintenance job, and the integers stored for true (1)
 * and false (0).
 */
namespace Cyleno.EMS.Core
{
    internal static class Constants
    {
        
		public const string DbMaintenanceJobBalance = "BalanceTopology";
        public const int BooleanTrue = 1;
        public const int BooleanFalse = 0;
    }
}
