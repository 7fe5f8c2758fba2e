/*
 * Static table that maps each supported class name to a parameter index string. It also builds the
 * expression used to read a target's identifying property.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyleno.Virt.Extensions.VMware.UI
{
    public static class VmwareClassParamIndexSet
    {
        /// <summary>
        /// Keys are matched case-sensitively by the default string comparer.
        /// </summary>
        private static Dictionary<string, string> _dict = new Dictionary<string, string>
            {
                { "Cyleno.Virt.Extensions.VMware.vCenterEvents" , "6"},
                { "Cyleno.Virt.Extensions.VMware.VMHOST" , "5"},
                { "Cyleno.Virt.Extensions.VMware.VMDATA_CENTER" , "4"},
                { "Cyleno.Virt.Extensions.VMware.VMCCR" , "3"},
                { "Cyleno.Virt.Extensions.VMware.VMDATASTORE" , "10"},
                { "Cyleno.Virt.Extensions.VMware.VMGUEST" , "8"}
            };

        public static string GetParamIndex(string className)
        {
            string index;
            
            if (_dict.TryGetValue(className, out index))
            {
                return index;
            }

            // A class that is not in the table returns null rather than throwing.
            return null;
        }

        public static string GetTypePropertyString(string className, string alias)
        {
            // VMGUEST targets read their id property through the fixed "Virt" alias. Any other
            // class uses the caller's alias for System.Entity; alias "S" gives
            // $Target/Property[Type="S!System.Entity"]/DisplayName$.
            if (className == "Cyleno.Virt.Extensions.VMware.VMGUEST")
            {
                return "$Target/Property[Type=\"Virt!Cyleno.Virt.Extensions.VMware.VMGUEST\"]/id$";
            }

            return "$Target/Property[Type=\"" + alias + "!System.Entity\"]/DisplayName$";
        }

        public static List<string> GetClassNames()
        {
            // Returns a new list, so callers can change it without affecting the table.
            return _dict.Keys.ToList();
        }
    }
}
