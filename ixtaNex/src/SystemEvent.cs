using System;
using System.Diagnostics;

namespace ixtaNex
{

/// <summary>
/// Wrappered method to add application events to System Log
/// </summary>
public static class 
SystemEvent 
{
    /// <summary>
    /// Any failure in writing, such as a missing source or no permission, is swallowed, so logging
    /// can never throw to the caller.
    /// </summary>
    public static void
    post(String appName, String msg)
        {
        post(appName, msg, EventLogEntryType.Information);
	    }
    public static void
    post(String appName, String msg, EventLogEntryType logType)
		{
		try
			{	
			EventLog.WriteEntry(appName, msg, logType);
			}
		catch (Exception)
			{
			}
		}
}
}
