/*
 * Helpers for performance counter instance names. One rewrites an arbitrary name into a form
 * usable as an instance name, and the other resolves each base instance name in a category to its
 * highest '#'-numbered variant.
 */
using System.Diagnostics;
using System.Collections.Generic;

namespace Cyleno.Virt.Extensions.HyperV.Modules.Helpers
{
    public static class PerfHelper
    {
        public static string ConvertAnyNameToValidInstanceName(string name)
        {
            // The double backslash is replaced first; otherwise each of its characters would
            // become '-'. For example, \\host\share(1)#2 becomes UNC-host-share[1]_2. A null name
            // throws.
            return name.Replace("\\\\", "UNC-").Replace('#', '_').Replace('(', '[').Replace(')', ']').Replace('\\', '-').Replace('/', '-');
        }
        
        /// <summary>
        /// Maps each base instance name to the name carrying its highest '#' suffix, or to itself
        /// when no suffixed name exists. For instances vm, vm#1 and vm#3 the result is vm -&gt;
        /// vm#3. Any failure, such as an unknown category, returns the results gathered so far,
        /// which is an empty dictionary before the last two loops.
        /// </summary>
        public static Dictionary<string, string> GetHighestNumbersForInstanceNames(string category)
		{
            var results = new Dictionary<string, string>();
            var fails = new List<string>();
			try
			{
                var perfCat = new PerformanceCounterCategory(category);
                if (perfCat != null)
                {
                    var names = perfCat.GetInstanceNames();
                    var ns = new Dictionary<string, int>();
                    foreach (var name in names)
                    {
                        if (name.Contains("#"))
                        {
                            var spl = name.Split('#');
                            // Names with more than one '#' or with a non-numeric suffix are
                            // dropped entirely.
                            if (spl.Length == 2)
                            {
                                var cleanName = spl[0];
                                var number = 0;
                                if (int.TryParse(spl[1], out number))
                                {
                                    if (ns.ContainsKey(cleanName))
                                    {
                                        if (ns[cleanName] < number)
                                            ns[cleanName] = number;
                                    }
                                    else
                                    {
                                        ns.Add(cleanName, number);
                                    }
                                }
                            }
                        }
                        else
                        {
                            fails.Add(name);
                        }
                    }

                    foreach (var fail in fails)
                    {
                        if (!results.ContainsKey(fail))
                        {
                            if (ns.ContainsKey(fail))
                            {
                                results.Add(fail, fail + "#" + ns[fail]);
                            }
                            else
                            {
                                results.Add(fail, fail);
                            }
                        }
                    }
                    
                    // Base names seen only with a suffix are added too, so vm#2 alone gives vm ->
                    // vm#2.
                    foreach (var n in ns)
                    {
                        var val = n.Key + "#" + n.Value;
                        if (!results.ContainsValue(val) && !results.ContainsKey(n.Key))
                        {
                            results.Add(n.Key, val);
                        }
                    }
                }
            }
			catch
			{
			}
            return results;
        }
    }
}
