/*
 * Fills a WPF TextBlock from text that holds HTML-style anchors. Each anchor becomes a clickable
 * Hyperlink, and the text around the anchors stays as plain runs. Clicking a link passes its URI
 * to Process.Start, which opens it with the system's default handler.
 */
using System.Windows.Controls;
using System.Windows.Documents;
using System.Text.RegularExpressions;
using System.Windows.Navigation;
using System.Diagnostics;

namespace Cyleno.Visualization.Library.Controls.Utils
{
    public static class ExtTextBlock
    {
        private static void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(e.Uri.ToString());
        }

        public static void SetHyperlinkedText(this TextBlock textBlock, string value)
        {
            Regex regex = new Regex(@"(?<text>.*?)<a\s+href=""(?<link>[^""]*)"">(?<linktext>.*?)</a>", RegexOptions.IgnoreCase | RegexOptions.Singleline);


            // Existing inlines are cleared first, so repeated calls replace the content instead of
            // appending to it.
            textBlock.Inlines.Clear();
            int lastPos = 0;
            // Each match starts where the previous one ended, because the lazy text group takes
            // everything up to the next anchor. So "see <a href="x">doc</a> now" gives the run
            // "see ", then the link "doc", and the loop leaves " now" for the end.
            foreach (Match match in regex.Matches(value))
            {
                var linkGroup = match.Groups["link"];

                var linktextGroup = match.Groups["linktext"];
                var linktextEndIndex = linktextGroup.Index + linktextGroup.Length;

                var textGroup = match.Groups["text"];

                textBlock.Inlines.Add(textGroup.Value);

                var hyperlink = new Hyperlink()
                {
                    NavigateUri = new System.Uri(linkGroup.Value),
                };

                hyperlink.Inlines.Add(linktextGroup.Value);
                hyperlink.RequestNavigate += new RequestNavigateEventHandler(Hyperlink_RequestNavigate);
                hyperlink.Focusable = false;

                textBlock.Inlines.Add(hyperlink);



                // Four is the length of "</a>", so lastPos lands just past the closing tag, where
                // any trailing text begins.
                lastPos = linktextEndIndex + 4;
            }

            textBlock.Inlines.Add(value.Substring(lastPos));
        }
    }
}
