/*
 * A wizard page panel that paints a 58-pixel header band in HeaderColor, with the bold Title and a
 * word-wrapped Description below it in HeaderFontColor. Setting Title or Description invalidates
 * the panel, so the header is repainted with the new text. Content placed on the panel needs to
 * start below the band so the band does not hide it.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Cyleno.Setup.Common.Controls
{
    /// <summary>
    /// One page of a wizard: a panel whose header band shows the page's title and description.
    /// </summary>
    public class WizardPage : Panel
    {
        private const int HeaderHeight = 58;
        private string m_title;
        private string m_description;

        public WizardPage()
        {
            // Double buffering draws the header off screen first, so it does not flicker when
            // Title or Description changes.
            DoubleBuffered = true;
            HeaderColor = SystemColors.Window;
            HeaderFontColor = SystemColors.WindowText;
        }

        public Color HeaderColor { get; set; }
        public Color HeaderFontColor { get; set; }

        public string Title
        {
            get { return m_title; }
            // Invalidate asks for a repaint, so OnPaint draws the new title.
            set { m_title = value; Invalidate(); }
        }

        public string Description
        {
            get { return m_description; }
            set { m_description = value; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (var background = new SolidBrush(HeaderColor))
            using (var titleFont = new Font(Font, FontStyle.Bold))
            {
                // The band is repainted over whatever base.OnPaint drew there.
                e.Graphics.FillRectangle(background, 0, 0, Width, HeaderHeight);
                TextRenderer.DrawText(e.Graphics, Title, titleFont, new Rectangle(12, 8, Width - 24, 18), HeaderFontColor, TextFormatFlags.Left);
                TextRenderer.DrawText(e.Graphics, Description, Font, new Rectangle(24, 26, Width - 36, HeaderHeight - 28), HeaderFontColor,
                    TextFormatFlags.Left | TextFormatFlags.WordBreak);
            }
        }
    }
}
