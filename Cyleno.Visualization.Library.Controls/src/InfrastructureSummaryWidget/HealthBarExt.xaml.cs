/*
 * Draws a stacked health bar whose segments are star-sized grid columns, one per state count, plus
 * separator lines that split the bar into blocks. SetValues stores the five counts and their sum,
 * then SetBarValue resizes the columns, rewrites the per-segment tooltips and decides whether the
 * label fits. SetBarValue does nothing until MainGrid has a usable ActualWidth, and
 * MainGrid_SizeChanged calls it again, so counts set before layout are applied once the grid is
 * sized. Each assignment of BlockCount builds separator columns through SetBlocks.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Cyleno.Visualization.Library.Controls.Utils;

namespace Cyleno.Visualization.Library.Controls.InfrastructureSummaryWidget
{
    /// <summary>
    /// Interaction logic for HealthBarExt.xaml
    /// </summary>
    public partial class HealthBarExt : System.Windows.Controls.UserControl, INotifyPropertyChanged
    {
        private int _minimum;
        private int _maximum;
        private int _success;
        private int _warning;
        private int _critical;
        private int _maintenanceMode;
        private int _unmonitored;
        private string _tooltipText;
        private string _objectName;
        /// <summary>
        /// Number of blocks the bar is split into; the default of 1 adds no separators.
        /// </summary>
        private int _blockCount = 1;

        public HealthBarExt()
        {
            this.InitializeComponent();
        }

        public void SetValues(int success, int warning, int critical, int maintenanceMode, int unmonitored)
        {
            _success = success;
            _warning = warning;
            _critical = critical;
            _maintenanceMode = maintenanceMode;
            _unmonitored = unmonitored;

            // The sum is used only to detect the zero-sum case. The star widths alone give each
            // column its share of value over this sum.
            _maximum = _success + _warning + _critical + _maintenanceMode + _unmonitored;

            SetBarValue();
        }

        public string ObjectName
        {
            get
            {
                return _objectName;
            }
            set
            {
                _objectName = value;
                OnPropertyChanged("ObjectName");
            }
        }

        /// <summary>
        /// This property is write-only and goes straight to the label. It does not rerun
        /// SetBarValue, so the label's visibility is reconsidered only on the next SetValues call
        /// or resize.
        /// </summary>
        public string Text
        {
            set
            {
                BarLabel.Text = value;
                OnPropertyChanged("Text");
            }
        }

        public int BlockCount
        {
            get
            {
                return _blockCount;
            }

            set
            {
                _blockCount = value;
                SetBlocks();
                OnPropertyChanged("BlockCount");
            }
        }

        public string TooltipText
        {
            get
            {
                return _tooltipText;
            }

            set
            {
                _tooltipText = value;
                OnPropertyChanged("TooltipText");
            }
        }


        /// <summary>
        /// Star widths are relative, so columns take shares of MainGrid in proportion to the
        /// counts. For example, unmonitored 2, maintenance 0, healthy 6, warning 1 and error 1 give
        /// the healthy column 6 of 10 parts.
        /// </summary>
        private void SetBarValue (int colIndex, int value)
        {
            MainGrid.ColumnDefinitions[colIndex].Width = new GridLength(value, GridUnitType.Star);
        }

        /// <summary>
        /// Produces text such as "3 … in Warning state", with the noun from StringExt.Pluralize
        /// given the count and ObjectName. Changing ObjectName later does not refresh tooltips
        /// already written.
        /// </summary>
        private void SetTooltip(TextBlock tooltip, string stateName, int value)
        {
            tooltip.Text = $"{value} {StringExt.Pluralize(value, _objectName, null)} in {stateName} state";
        }

        private void SetBarValue()
        {
            // A zero width means MainGrid has not been laid out yet, and very large widths are
            // skipped as well. Both cases wait for MainGrid_SizeChanged to call back.
            if (MainGrid.ActualWidth == 0 || MainGrid.ActualWidth >= 1000000000) return;

            // With a zero sum, the five count columns get their own values and column 5 gets one
            // star, so that filler column takes the whole bar. Tooltips and the label are left as
            // they were.
            if (_maximum == 0)
            {
                SetBarValue(0, _unmonitored);
                SetBarValue(1, _maintenanceMode);
                SetBarValue(2, _success);
                SetBarValue(3, _warning);
                SetBarValue(4, _critical);
                SetBarValue(5, 1);
                return;
            }

            SetBarValue(0, _unmonitored);
            SetBarValue(1, _maintenanceMode);
            SetBarValue(2, _success);
            SetBarValue(3, _warning);
            SetBarValue(4, _critical);
            // The filler column collapses to nothing once there are counts to show.
            SetBarValue(5, 0);

            // Each tooltip must stay paired with its column index. Note that the success count is
            // labeled Healthy and the critical count Error.
            SetTooltip(this.TooltipText0, "Unmonitored", _unmonitored);
            SetTooltip(this.TooltipText1, "Maintenance mode", _maintenanceMode);
            SetTooltip(this.TooltipText2, "Healthy", _success);
            SetTooltip(this.TooltipText3, "Warning", _warning);
            SetTooltip(this.TooltipText4, "Error", _critical);

            // Because the label width is fixed at 0, any text that measures wider than nothing
            // collapses the label. It stays visible only for text of zero measured width.
            double grayPartWidth = 0;

            BarLabel.Width = grayPartWidth;

            if (MeasureString(BarLabel).Width > BarLabel.Width)
            {
                BarLabel.Visibility = Visibility.Collapsed;
            }
            else
            {
                BarLabel.Visibility = Visibility.Visible;
            }


        }

        /// <summary>
        /// Measures the text with the TextBlock's own font family, style, weight, stretch and size
        /// in the current UI culture. The brush has no effect on the size.
        /// </summary>
        private Size MeasureString(TextBlock tb)
        {
            var formattedText = new FormattedText(
                tb.Text,
                System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                new Typeface(tb.FontFamily, tb.FontStyle, tb.FontWeight, tb.FontStretch),
                tb.FontSize,
                Brushes.Black);

            return new Size(formattedText.Width, formattedText.Height);
        }

        /// <summary>
        /// For each block after the first, adds an Auto-width column holding a separator line
        /// styled by BlockSeparatorStyle, then a default star column for the next block; a count of
        /// 3 adds two such pairs. Earlier columns and lines are not removed, so each assignment
        /// appends to what was added before.
        /// </summary>
        private void SetBlocks()
        {
            for (int i = 1; i < _blockCount; i++)
            {
                var colDefinition = new System.Windows.Controls.ColumnDefinition();
                colDefinition.Width = new GridLength(1, GridUnitType.Auto);

                BlockLines.ColumnDefinitions.Add(colDefinition);

                var line = new System.Windows.Shapes.Line();
                line.Style = (Style)Resources["BlockSeparatorStyle"];

                // The Auto column was just added, so Count - 1 is its index and the line lands in
                // it.
                System.Windows.Controls.Grid.SetColumn(line, BlockLines.ColumnDefinitions.Count - 1);
                BlockLines.Children.Add(line);

                colDefinition = new System.Windows.Controls.ColumnDefinition();
                BlockLines.ColumnDefinitions.Add(colDefinition);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private void MainGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            SetBarValue();
        }
    }
}
