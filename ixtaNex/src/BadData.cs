/*
 * Writes error traces for two kinds of bad collected data, a counter reading and an old sample,
 * each naming the host and, when given, the guest.
 */
namespace ixtaNex
{
	using System;

	/// <summary>
	/// Utilities for logging data integrity issues.
	/// </summary>
	public static class BadData
	{
		public static void Counter( long nval, long oval, String fieldName, String hostName, String vmName ) 
		{
			if ( vmName != null )
			{
				// For example, host esx1 and guest vm7 are logged as esx1/vm7; with a null guest
				// the host name is logged alone.
				hostName = hostName + '/' + vmName;
			}

			NTrace.error( "ME010", "METDD", "Bad Counter " + fieldName + ", new value=" + nval + ", old value=" + oval + ", host/guest: " + hostName );
		}

		public static void Sample( String hostName, String vmName, int sampleSecs, Int64 upTime ) 
		{
			if ( vmName != null )
			{
				hostName = hostName + '/' + vmName;
			}

			NTrace.error( "ME020", "METDD", "old data (> 899 secs old), host/guest: " + hostName + 
				", sampleSecs: " + sampleSecs + ", upTime: " + upTime );
		}
	}
}
