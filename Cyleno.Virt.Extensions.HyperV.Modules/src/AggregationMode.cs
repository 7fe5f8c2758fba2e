/*
 * Names how values are combined: added up or averaged.
 */
namespace Cyleno.Virt.Extensions.HyperV.Modules
{
    public enum AggregationMode
    {
        Sum,
        Average
    }
}
