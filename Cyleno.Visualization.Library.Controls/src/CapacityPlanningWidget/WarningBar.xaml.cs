/*
 * Shows a warning message with an optional tooltip icon, binding its text blocks to its own Text
 * and TooltipText properties.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Cyleno.MP.Toolkit;

namespace Cyleno.Visualization.Library.Controls.CapacityPlanningWidget
{
    public partial class WarningBar : UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private string _text;
        private string _tooltipText;

        public WarningBar()
        {
            InitializeComponent();

            // Binds the message and tooltip text blocks to this control's properties.
            Message.DataContext = this;
            TooltipTextBlock.DataContext = this;
        }

        public string Text
        {
            get { return _text; }
            set
            {
                // Raises the change even when the value is unchanged.
                _text = value;
                PropertyChanged.Notify(this, "Text");
            }
        }

        public string TooltipText
        {
            get { return _tooltipText; }
            set
            {
                // Null only hides the icon; it keeps the previous text and raises nothing.
                if (value != null)
                {
                    _tooltipText = value;
                    PropertyChanged.Notify(this, "TooltipText");
                    ImageTooltip.Visibility = Visibility.Visible;
                }
                else
                {
                    ImageTooltip.Visibility = Visibility.Collapsed;
                }
            }
        }
    }
}
