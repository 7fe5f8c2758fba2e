/*
 * Subclasses the WPF slider so each instance starts with values snapping to ticks, drawn below or
 * right of the track.
 */
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Cyleno.Visualization.Library.Controls.CommonControls
{
    public class Slider : System.Windows.Controls.Slider
    {
        public Slider()
        {
            // With snapping on, the value is moved to the nearest tick mark.
            this.IsSnapToTickEnabled = true;
            this.TickPlacement = TickPlacement.BottomRight;
        }
    }
}
