namespace Cyleno.Visualization.Library.Controls.TreeMap
{
   using System.Windows.Controls.DataVisualization;
   using System.Windows.Media;
   using ColorConverter = Utils.ColorConverter;

   /// <summary>
   /// Converts the data to the appropriate color according to a linear function.
   /// </summary>
   public class TreeMapSolidColorBrushInterpolator : RangeInterpolator<Color>
   {
      /// <summary>
      /// Interpolates the provided input to form the output value.
      /// </summary>
      /// <param name="value"> A value in the input range.</param>
      /// <returns>
      /// The output value based on the provided input value, or other values that may have been cached during a call to Resolve().
      /// </returns>
      public override object Interpolate(double value)
      {
         // A missing health value bypasses the scale and always gets the fixed neutral fill.
         if (double.IsNaN(value))
         {
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#afafaf"));
         }

         var greyColor = (Color)ColorConverter.ConvertFromString("#345f0f");
         var lowColor = (Color)ColorConverter.ConvertFromString("#55a90b");
         var middleLowColor = (Color)ColorConverter.ConvertFromString("#ffec47");
         var middleHighColor = (Color)ColorConverter.ConvertFromString("#e2601e");
         var highColor = (Color)ColorConverter.ConvertFromString("#d31408");

         Color color = greyColor;

         // When every value is equal the range is zero, and the first scale colour is used instead
         // of dividing by zero.
         if (ActualDataMaximum - ActualDataMinimum != 0)
         {
            const double quarterInPercent = 4;
            // The value is normalised to 0..1 and clamped, so values outside the data range take
            // the end colours.
            double fillingPerQuarter = (value - ActualDataMinimum) / (ActualDataMaximum - ActualDataMinimum);
            if (fillingPerQuarter < 0)
            {
               fillingPerQuarter = 0;
            }
            else if (fillingPerQuarter > 1)
            {
               fillingPerQuarter = 1;
            }

            // The scale has four equal segments. Boundary values such as 0.25 belong to the lower
            // segment.
            if (fillingPerQuarter <= 0.25)
            {
               From = greyColor;
               To = lowColor;
            }
            else if (fillingPerQuarter <= 0.50)
            {
               From = lowColor;
               To = middleLowColor;
               fillingPerQuarter = fillingPerQuarter - 0.25;
            }
            else if (fillingPerQuarter <= 0.75)
            {
               From = middleLowColor;
               To = middleHighColor;
               fillingPerQuarter = fillingPerQuarter - 0.50;
            }
            else
            {
               From = middleHighColor;
               To = highColor;
               fillingPerQuarter = fillingPerQuarter - 0.75;
            }
            // The offset inside a quarter is rescaled to 0..1. For example, 0.6 becomes (0.6 -
            // 0.5) × 4 = 0.4 of the way from the third colour to the fourth.
            fillingPerQuarter = fillingPerQuarter * quarterInPercent;
            // Each channel is blended linearly. Because the fraction is within 0..1 the result
            // stays inside the byte range.
            color = Color.FromArgb(
               (byte)(From.A + fillingPerQuarter * (To.A - From.A)),
               (byte)(From.R + fillingPerQuarter * (To.R - From.R)),
               (byte)(From.G + fillingPerQuarter * (To.G - From.G)),
               (byte)(From.B + fillingPerQuarter * (To.B - From.B)));
         }

         return new SolidColorBrush(color);
      }
   }
}
