/*
 * Maps a DataType to its name by using the enum's integer value as an index into a fixed array.
 */
using System;

namespace Cyleno.EMS.Core.Data.Model
{
    internal static class DataTypeString
    {
        static private String[] DataTypeNames = new string[] { "TopologyContainer", "Cluster", "Host", "DatastoreContainer" }; 

        public static String ToString(DataType self)
        {
            return DataTypeString.DataTypeNames[(int) self];
        }
    }
}
