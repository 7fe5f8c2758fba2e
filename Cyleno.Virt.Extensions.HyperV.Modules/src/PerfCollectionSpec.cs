/*
 * Identifies one performance counter by category, counter and instance name, with value equality
 * over all three fields. This lets specs be held in a HashSet and compared set-wise, as
 * PerfManager does.
 */
using System;

namespace Cyleno.Virt.Extensions.HyperV.Modules
{
    public struct PerfCollectionSpec
    {
        public string CategoryName;
        public string CounterName;
        public string InstanceName;

        public PerfCollectionSpec(string categoryName, string counterName, string instanceName)
        {
            CategoryName = categoryName;
            CounterName = counterName;
            InstanceName = instanceName;
        }

        public override bool Equals(object obj)
        {
            if ((obj != null) && (obj is PerfCollectionSpec))
            {
                PerfCollectionSpec another = (PerfCollectionSpec)obj;

                // The comparison is ordinal and case-sensitive, so 'Processor' and 'processor' are
                // different specs.
                if ((another.CounterName == this.CounterName) && (another.CategoryName == this.CategoryName)
                    && (another.InstanceName == this.InstanceName))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        public override int GetHashCode()
        {
            // Joins the three fields with colons, and String.Format renders null as empty, so a
            // null field and an empty field hash alike even though Equals still tells them apart.
            string strKey = String.Format("{0}:{1}:{2}", CategoryName, CounterName, InstanceName);

            return strKey.GetHashCode();
        }
    }
}
