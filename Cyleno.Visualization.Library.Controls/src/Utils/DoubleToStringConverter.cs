/*
 * Converts doubles to display strings for WPF bindings and back again, and adds invariant-culture
 * helpers for storing numbers as text. Convert uses the binding parameter, when it is a string, as
 * a numeric format such as "F2". It shows NaN as "n/a" and returns null for null or infinite
 * input.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Data;

namespace Cyleno.Visualization.Library.Controls.Utils
{
    public class DoubleToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
			string res = null;
			if (value != null)
			{
                string strParamMask = parameter as string;
				// The unboxing cast needs a boxed double; a boxed int or decimal throws here.
				double val = (double)value;
				if(double.IsNaN(val))
				{
					res = "n/a";
				}
				else if(!double.IsInfinity(val))
				{
					res = strParamMask == null ? val.ToString(culture) : val.ToString(strParamMask, culture);
				}
			}

			return res;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string val = value as string;
            if (val == null)
            {
                return null;
            }

            // Strips everything but digits, minus, comma and dot, so "12.5 %" becomes "12.5".
            // Parsing then uses the culture argument, and unparseable
            // text yields 0.
            val = Regex.Replace(val, @"[^0-9-,.]*", string.Empty);

            double res;
            if (double.TryParse(val, NumberStyles.Float | NumberStyles.AllowThousands, culture, out res))
            {
                return res;
            }
            return 0;
        }

        /// <summary>
        /// Null or blank text gives 0.0. Other text is parsed with '.' as the decimal point and ','
        /// as a group separator, so "1,5" reads as 15, and text that won't parse throws
        /// FormatException.
        /// </summary>
        internal static double StrToDoubleInvariant(string val)
        {
            if (string.IsNullOrWhiteSpace(val))
            {
                return 0.0;
            }

            return System.Convert.ToDouble(val, CultureInfo.InvariantCulture.NumberFormat);
        }

        internal static string DoubleToStrInvariant(double val)
        {
            // Always writes '.' as the decimal point, matching what StrToDoubleInvariant reads.
            return val.ToString(CultureInfo.InvariantCulture.NumberFormat);
        }   
    }
}
