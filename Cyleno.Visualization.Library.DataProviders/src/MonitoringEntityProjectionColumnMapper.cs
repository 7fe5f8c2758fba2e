/*
 * Reads a named property of a monitoring object, handling DisplayName directly and other names
 * through reflection on the object's runtime type.
 */
using System;
using System.Reflection;
using Microsoft.EnterpriseManagement.Monitoring;

namespace Cyleno.Visualization.Library.DataProviders
{
    internal sealed class MonitoringEntityProjectionColumnMapper
    {
    	internal static Object GetPropertyValueByName(PartialMonitoringObject monitoringObject, string propertyName)
        {
            if( propertyName == "DisplayName" )
                return monitoringObject.DisplayName;

            // Only public instance properties are matched, by exact name. If no name matches, the
            // method returns null, which looks the same as a property whose value is null.
            PropertyInfo[] allProperties = monitoringObject.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetProperty);
            for( int i = 0; i < allProperties.Length; i++ )
            {
                if( allProperties[i].Name == propertyName )
                {
                    return allProperties[i].GetValue(monitoringObject, null);
                }
            }

            return null;
        }
    }
}
