namespace Cyleno.Visualization.Library.Controls.TreeMap
{
   using System.Windows.Controls.DataVisualization;
   using System.Windows.Media;
   using ColorConverter = Utils.ColorConverter;

   /// <summary>
   /// Converts the data to the appropriate color according to a linear function.
   /// </summary>
   public class TreeMapTextColorInterpolator : RangeInterpolator<Color>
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
         var darkColor = (Color)ColorConverter.ConvertFromString("#333333");
         Color color = Colors.White;

         // Missing values get dark text to match their light grey fill.
         if (double.IsNaN(value))
         {
            return new SolidColorBrush(darkColor);
         }

         // With a zero range the text stays white, matching the darkest fill colour.
         if (ActualDataMaximum - ActualDataMinimum != 0)
         {
            double fillingPerQuarter = (value - ActualDataMinimum) / (ActualDataMaximum - ActualDataMinimum);
            // Only the middle band, where the fills are the light yellow shades, uses dark text;
            // the darker ends use white. This value is not clamped, and outside values fall on the
            // white side.
            if (fillingPerQuarter > 0.25 && fillingPerQuarter < 0.75)
            {
               color = darkColor;
            }
         }

         return new SolidColorBrush(color);
      }
   }
}
