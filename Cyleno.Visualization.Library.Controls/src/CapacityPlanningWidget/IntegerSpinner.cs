/*
 * Builds a text box with a + and a - repeat button docked to its right. The buttons step Value by
 * one, a typed number is taken when the box loses focus, and each change of Value rewrites the
 * text.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace Cyleno.Visualization.Library.Controls.CapacityPlanningWidget
{
    /// <summary>
    /// Edits a whole number of at least zero, typed or stepped by one with its buttons; its Value
    /// is bound two-way to the Threshold of its data context.
    /// </summary>
    public class IntegerSpinner : UserControl
    {
        /// <summary>
        /// Coercion turns any negative value into 0, so pressing - at 0 stays at 0. Because the
        /// value does not change, no change callback runs in that case.
        /// </summary>
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(int), typeof(IntegerSpinner),
            new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((IntegerSpinner)d).ShowValue(), (d, v) => (int)v < 0 ? 0 : v));

        readonly TextBox _text = new TextBox();

        public IntegerSpinner()
        {
            var up = new RepeatButton { Content = "+" };
            var down = new RepeatButton { Content = "-" };
            up.Click += (s, e) => Value++;
            down.Click += (s, e) => Value--;
            _text.LostFocus += (s, e) =>
            {
                int value;
                // The text is parsed with the same culture that ShowValue uses to format it. Text
                // that does not parse leaves Value as it was.
                if (int.TryParse(_text.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out value))
                    Value = value;
                // Called on every exit from the box: it restores the number after text that does
                // not parse, and after typing -5 at 0, where the value is coerced back to 0 with
                // no change callback.
                ShowValue();
            };
            var buttons = new StackPanel();
            buttons.Children.Add(up);
            buttons.Children.Add(down);
            var panel = new System.Windows.Controls.DockPanel();
            System.Windows.Controls.DockPanel.SetDock(buttons, Dock.Right);
            panel.Children.Add(buttons);
            panel.Children.Add(_text);
            Content = panel;
            // Binds to Threshold on whatever DataContext the control inherits. Since the property
            // binds two-way by default, each step or typed value is written back to the context.
            SetBinding(ValueProperty, new Binding("Threshold"));
            ShowValue();
        }

        public int Value
        {
            get { return (int)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        void ShowValue()
        {
            _text.Text = Value.ToString(CultureInfo.CurrentCulture);
        }
    }
}
