/*
 * Reads properties of root\cimv2 WMI classes by building WQL text. GetValue returns one property
 * from the instances whose filter property equals a given value, and GetValues maps each
 * instance's filter property to its value property. Both swallow exceptions and return null or
 * whatever was collected.
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace Cyleno.Virt.Extensions.HyperV.Modules.Helpers
{
    public static class WMIPerfReader
    {
        public static object GetValue(string wmiClass, string wmiProperty, string filterProperty, string filterValue) 
        {
            const string query = "SELECT {0} FROM {1} WHERE {2} = '{3}'";
            object result = null;

            // Single quotes in the filter value are backslash-escaped before it is placed inside
            // the quoted WQL literal, while class and property names go in as given. A null filter
            // value formats as an empty string, so the query compares with ''.
            var safeFilterValue = filterValue != null ? filterValue.Replace("'", "\\'") : filterValue;
            var wmiQuery = String.Format(query, wmiProperty, wmiClass, filterProperty, safeFilterValue);
            
            try
            {
                using (var searcher = new ManagementObjectSearcher("root\\cimv2", wmiQuery))
                {
                    if (searcher != null)
                    {
                        using (var collection = searcher.Get())
                        {
                            // Every match is read, and each non-null value overwrites the previous
                            // one, so with several matches the last one enumerated wins. With no
                            // match, or on error, the result is null.
                            foreach (ManagementObject instance in collection)
                            {
                                using (instance)
                                {
                                    var prop = instance.Properties[wmiProperty];

                                    if (prop != null &&
                                        prop.Value != null)
                                    {
                                        result = prop.Value;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            return result;
        }

        public static Dictionary<string, object> GetValues(string wmiClass, string wmiProperty, string filterProperty) 
        {
            const string query = "SELECT {0},{1} FROM {2}";
            var result = new Dictionary<string, object>();

            // There is no WHERE clause, so every instance of the class is read.
            var wmiQuery = String.Format(query, wmiProperty, filterProperty, wmiClass);
            
            try
            {
                using (var searcher = new ManagementObjectSearcher("root\\cimv2", wmiQuery))
                {
                    if (searcher != null)
                    {
                        using (var collection = searcher.Get())
                        {
                            foreach (ManagementObject instance in collection)
                            {
                                using (instance)
                                {
                                    object val = null;
                                    var prop = instance.Properties[wmiProperty];

                                    if (prop != null &&
                                        prop.Value != null)
                                    {
                                        val = prop.Value;
                                    }

                                    // An instance lacking the filter property is stored under the
                                    // empty key.
                                    var key = "";
                                    
                                    prop = instance.Properties[filterProperty];

                                    if (prop != null &&
                                        prop.Value != null)
                                    {
                                        key = prop.Value.ToString();
                                    }

                                    // On a repeated key the first instance's value is kept. Stored
                                    // values may be null.
                                    if (!result.ContainsKey(key))
                                    {
                                        result.Add(key, val);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            return result;
        }
    }
}
