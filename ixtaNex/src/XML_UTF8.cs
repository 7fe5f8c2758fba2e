/*
 * Converts text to an ASCII-only, XML-safe form and back; TopologyNode stores property values
 * through encode and reads them back through decode.
 */
using System;
using System.Text;
using System.Web;

namespace ixtaNex
{
    public static class XML_UTF8
    {
        public static String encode(String value)
        {
            if (value == null)
                return null;

            char[] chars = HttpUtility.HtmlEncode(value).ToCharArray();

            StringBuilder result = new StringBuilder((int)((double)value.Length * 1.1));

            foreach (char character in chars)
            {
                int ch = Convert.ToInt32(character);
                // After HtmlEncode, each apostrophe, control character and non-ASCII character
                // becomes a decimal reference, so 'é' becomes "&#233;".
                if (character == '\'' || ch < 32 || ch > 127)
                {
                    result.AppendFormat("&#{0};", ch);
                }
                else
                {
                    result.Append(character);
                }
            }

            string x = result.ToString();
            x = x.Replace("%2f", "/");
            return x;
        }

        public static String decode(String value)
        {
            if (value == null)
                return value;
            // HtmlDecode turns these numeric references back into characters.
            return HttpUtility.HtmlDecode(value);
        }
    }
}
