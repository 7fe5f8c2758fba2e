namespace Cyleno.Visualization.Library.Controls.SummaryWidget
{
    /// <summary>One interval of the state summary chart: the shares of the states, by its index.</summary>
    public class StateLine
    {
        public double Critical { get; set; }
        public double Warning { get; set; }
        public double Success { get; set; }
        public double Maintenance { get; set; }
        public int Index { get; set; }
    }
}
