// Stand-in for the WPF Toolkit's data visualization controls (not served here): the tree map with
// its item definition and range interpolators, and the chart with stacked column series, with the
// members the dashboard widgets (020) use. Nothing WPF runs on Mono; this only lets them compile.
using System.Collections.ObjectModel;
using System.Windows.Data;
using System.Windows.Markup;

namespace System.Windows.Controls.DataVisualization
{
    /// <summary>Maps a value of the data to a value of a target property of the item's element.</summary>
    public abstract class Interpolator : FrameworkElement
    {
        public static readonly DependencyProperty DataMinimumProperty = DependencyProperty.Register("DataMinimum", typeof(double), typeof(Interpolator), new PropertyMetadata(double.NaN));
        public static readonly DependencyProperty DataMaximumProperty = DependencyProperty.Register("DataMaximum", typeof(double), typeof(Interpolator), new PropertyMetadata(double.NaN));

        public string TargetName { get; set; }
        public string TargetProperty { get; set; }
        public Binding DataRangeBinding { get; set; }

        public double DataMinimum
        {
            get { return (double)GetValue(DataMinimumProperty); }
            set { SetValue(DataMinimumProperty, value); }
        }

        public double DataMaximum
        {
            get { return (double)GetValue(DataMaximumProperty); }
            set { SetValue(DataMaximumProperty, value); }
        }

        /// <summary>The range of the data: DataMinimum/DataMaximum where set, else the data's own.</summary>
        public double ActualDataMinimum { get; protected internal set; }
        public double ActualDataMaximum { get; protected internal set; }

        public abstract object Interpolate(double value);
    }

    /// <summary>Interpolates between From and To.</summary>
    public abstract class RangeInterpolator<T> : Interpolator
    {
        public T From { get; set; }
        public T To { get; set; }
    }

    public class TreeMapItemDefinition
    {
        public DataTemplate ItemTemplate { get; set; }
        public Binding ValueBinding { get; set; }
        public Binding ItemsSource { get; set; }
        public Thickness ChildItemPadding { get; set; }
    }

    public class TreeMap : Control
    {
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register("ItemsSource", typeof(Collections.IEnumerable), typeof(TreeMap));

        public TreeMap()
        {
            Interpolators = new Collection<Interpolator>();
        }

        public Collections.IEnumerable ItemsSource
        {
            get { return (Collections.IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public TreeMapItemDefinition ItemDefinition { get; set; }
        public Collection<Interpolator> Interpolators { get; set; }
    }
}

namespace System.Windows.Controls.DataVisualization.Charting
{
    [ContentProperty("Series")]
    public class Chart : Control
    {
        public Chart()
        {
            Series = new Collection<object>();
        }

        public Collection<object> Series { get; private set; }
    }

    [ContentProperty("SeriesDefinitions")]
    public class StackedColumnSeries : Control
    {
        public StackedColumnSeries()
        {
            SeriesDefinitions = new Collection<SeriesDefinition>();
        }

        public Collection<SeriesDefinition> SeriesDefinitions { get; private set; }
    }

    public class SeriesDefinition : FrameworkContentElement
    {
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register("ItemsSource", typeof(Collections.IEnumerable), typeof(SeriesDefinition));

        public object Title { get; set; }

        public Collections.IEnumerable ItemsSource
        {
            get { return (Collections.IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public string IndependentValuePath { get; set; }
        public string DependentValuePath { get; set; }
    }
}
