/*
 * Holds the shared installer property name used in collected data.
 */
namespace Cyleno.EMS.InstallExtension
{
   internal static class Constants
   {
      internal const string CustomDBPathParameterName = "NWORKSMCS.EXE.CONFIG.DBPATH";
   }
}
