/*
 * Kinds of heatmap metric, with None as the default zero value.
 */
namespace Cyleno.Visualization.Library.DataQueries.HeatmapWidget
{
    internal enum MetricType
    {
        None,
        Property,
        Counter
    }
}
