/*
 * Parses a hex colour string into a boxed WPF Color, with or without '#'. Eight hex digits are
 * read as alpha, red, green, blue; any other length is read as red, green, blue from the start.
 */
using System;
using System.Windows.Media;

namespace Cyleno.Visualization.Library.Controls.Utils
{
    public class ColorConverter
    {
        public static object ConvertFromString(string value)
        {
            if (value == null) return null;
            string str = value.ToString();

            str = str.Replace("#", "");

            // Alpha defaults to 255, fully opaque, and stays so for six-digit input such as
            // "#FF0000".
            byte a = Convert.ToByte("ff", 16);
            byte r = 0;
            byte g = 0;
            byte b = 0;

            int start = 0;

            //handle ARGB strings (8 characters long)
            if (str.Length == 8)
            {
                // For "#80FF0000" this reads alpha 0x80, then red 0xFF, green 0 and blue 0.
                a = Convert.ToByte(str.Substring(start, 2), 16);
                start = 2;
            }

            //convert RGB characters to bytes
            r = Convert.ToByte(str.Substring(start, 2), 16);
            start += 2;
            g = Convert.ToByte(str.Substring(start, 2), 16);
            start += 2;
            b = Convert.ToByte(str.Substring(start, 2), 16);

            return Color.FromArgb(a, r, g, b);
        }
    }
}
