using Cyleno.EMS.Core.Data.Model;

namespace Cyleno.Vcp.VimDatacollection
{
    /// <summary>
    /// Which kinds of performance counters a collection takes.
    /// </summary>
    public sealed class FilterSpec
    {
        public FilterSpec(CounterObjectTypeEnum objectTypes)
        {
            ObjectTypes = objectTypes;
        }

        public CounterObjectTypeEnum ObjectTypes { get; private set; }
    }
}
