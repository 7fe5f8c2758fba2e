/*
 * Picks a fill brush for a percentage-style bar from its value and two thresholds, and exposes it
 * as ThresholdColor for binding. The setters of Value, WarningThreshold, CriticalThreshold and
 * RevertDirection each rerun Display. Display checks the settings with IsValid and, when they
 * pass, replaces ThresholdColor, whose setter raises PropertyChanged. Because every setter
 * recomputes at once, the order of assignment matters: setting WarningThreshold to 70 while
 * CriticalThreshold is still 0 fails the check, and the previous brush stays until
 * CriticalThreshold is set.
 */
using Cyleno.Visualization.Library.Controls.Utils;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;

namespace Cyleno.Visualization.Library.Controls.InfrastructureSummaryWidget
{
    /// <summary>
    /// Interaction logic for ColoredProgressBar.xaml
    /// </summary>
    public partial class ColoredProgressBar : System.Windows.Controls.UserControl, INotifyPropertyChanged
    {
        private double _value;
        private SolidColorBrush _color;
        private double _warningThreshold;
        private double _criticalThreshold;
        /// <summary>
        /// When true the bands are inverted, so low values fall in the worse bands. IsValid then
        /// expects the critical threshold to be at or below the warning threshold.
        /// </summary>
        private bool _revertDirection;

        public ColoredProgressBar()
        {
            this.InitializeComponent();
        }

        public double Value
        {
            get { return _value; }
            set
            {
                _value = value;
                OnPropertyChanged("Value");
                Display();
            }
        }

        /// <summary>
        /// Unlike Value, this raises no PropertyChanged of its own; a change becomes visible only
        /// through the ThresholdColor that Display may assign.
        /// </summary>
        public double WarningThreshold
        {
            get
            {
                return _warningThreshold;
            }

            set
            {
                _warningThreshold = value;
                Display();
            }
        }

        public double CriticalThreshold
        {
            get
            {
                return _criticalThreshold;
            }

            set
            {
                _criticalThreshold = value;
                Display();
            }
        }

        public bool RevertDirection
        {
            get
            {
                return _revertDirection;
            }

            set
            {
                _revertDirection = value;
                Display();
            }
        }

        public SolidColorBrush ThresholdColor
        {
            get
            {
                return _color;
            }

            set
            {
                _color = value;
                OnPropertyChanged("ThresholdColor");
            }
        }

        /// <summary>
        /// Accepts the closed range 0 to 100, so both 0 and 100 pass.
        /// </summary>
        private bool IsValid(double value)
        {
            return value >= 0 && value <= 100;
        }

        /// <summary>
        /// Decides whether Display may recolor. The inverted ordering, critical at or below
        /// warning, is required only when all three numbers are in range and RevertDirection is
        /// set. In every other case the result is just whether critical is at least warning, even
        /// when a number is outside 0 to 100. So Value 150 with warning 70 and critical 90 still
        /// passes.
        /// </summary>
        private bool IsValid()
        {
            if (
                !IsValid(_value) ||
                !IsValid(_warningThreshold) ||
                !IsValid(_criticalThreshold) ||
                !_revertDirection
            )
            {
                return _criticalThreshold >= _warningThreshold;
            }

            return _criticalThreshold <= _warningThreshold;
        }

        private void Display()
        {
            // When the check fails nothing is assigned, so ThresholdColor keeps its last brush, or
            // null if none was ever set.
            if (IsValid())
            {
                // A zero value gets its own brush in both directions, before any threshold
                // comparison.
                if ( ( _value == 0) )
                {
                    ThresholdColor = new SolidColorBrush((Color)Cyleno.Visualization.Library.Controls.Utils.ColorConverter.ConvertFromString("#d7d7d7"));
                    return;
                }

                // In the normal direction the comparisons are strict, so a value equal to a
                // threshold stays in the lower band. With warning 70 and critical 90, a value of
                // 70 gets the last brush, 80 the middle one and 91 the first.
                if (!_revertDirection)
                {
                    if (_value > _warningThreshold)
                    {
                        if (_value > _criticalThreshold)
                        {
                            ThresholdColor = new SolidColorBrush((Color)Cyleno.Visualization.Library.Controls.Utils.ColorConverter.ConvertFromString("#f27e72"));
                        } 
                        else 
                        {
                            ThresholdColor = new SolidColorBrush((Color)Cyleno.Visualization.Library.Controls.Utils.ColorConverter.ConvertFromString("#f7ca70"));
                        } 
                    } 
                    else 
                    {
                        ThresholdColor = new SolidColorBrush((Color)Cyleno.Visualization.Library.Controls.Utils.ColorConverter.ConvertFromString("#76c76d"));
                    }
                } else
                {
                    // This mirrors the branch above with < in place of >. With warning 30 and
                    // critical 10, a value of 5 gets the same brush as the above-critical case, 20
                    // the middle one, and 30 or more the last.
                    if (_value < _warningThreshold)
                    {
                        if (_value < _criticalThreshold)
                        {
                            ThresholdColor = new SolidColorBrush((Color)Cyleno.Visualization.Library.Controls.Utils.ColorConverter.ConvertFromString("#f27e72"));
                        }
                        else
                        {
                            ThresholdColor = new SolidColorBrush((Color)Cyleno.Visualization.Library.Controls.Utils.ColorConverter.ConvertFromString("#f7ca70"));
                        }
                    }
                    else
                    {
                        ThresholdColor = new SolidColorBrush((Color)Cyleno.Visualization.Library.Controls.Utils.ColorConverter.ConvertFromString("#76c76d"));
                    }
                }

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
    }
}
