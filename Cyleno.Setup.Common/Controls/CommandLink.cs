/*
 * A flat, borderless button that paints all of its own face: an image scaled to ImageScalingSize
 * at the left, aligned top, middle or bottom, then a header line and a word-wrapped description in
 * a smaller font. Its colours follow Enabled, and a focus rectangle is drawn while it has focus.
 * base.OnPaint is not called, so the button's own Text and standard face are never drawn.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Cyleno.Setup.Common.Controls
{
    /// <summary>
    /// A command link: a flat button showing an image, a header in the control's font and a
    /// description below it; clicking it runs its command (Click).
    /// </summary>
    public class CommandLink : Button
    {
        public enum VerticalAlign
        {
            Top,
            Middle,
            Bottom
        }

        public CommandLink()
        {
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            ImageScalingSize = new Size(32, 32);
        }

        public string HeaderText { get; set; }
        public string DescriptionText { get; set; }
        public Size ImageScalingSize { get; set; }
        public VerticalAlign ImageVerticalAlign { get; set; }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Clears with the parent's background so the flat button blends into the surface it
            // sits on.
            e.Graphics.Clear(Parent != null ? Parent.BackColor : BackColor);
            // Middle centres the image vertically, and Top and Bottom keep a 4-pixel margin; with
            // Height 60 and a 32-pixel image, Top gives 4, Middle (60 - 32) / 2 = 14 and Bottom 60
            // - 32 - 4 = 24.
            int imageTop = ImageVerticalAlign == VerticalAlign.Top ? 4
                : ImageVerticalAlign == VerticalAlign.Bottom ? Height - ImageScalingSize.Height - 4
                : (Height - ImageScalingSize.Height) / 2;
            if (Image != null)
            {
                if (Enabled)
                    e.Graphics.DrawImage(Image, new Rectangle(4, imageTop, ImageScalingSize.Width, ImageScalingSize.Height));
                else
                    ControlPaint.DrawImageDisabled(e.Graphics, new Bitmap(Image, ImageScalingSize), 4, imageTop, BackColor);
            }
            // Text starts 8 pixels right of the image, which itself sits 4 pixels from the left
            // edge; with a 32-pixel image, left is 44.
            int left = ImageScalingSize.Width + 12;
            Color color = Enabled ? SystemColors.HotTrack : SystemColors.GrayText;
            TextRenderer.DrawText(e.Graphics, HeaderText, Font, new Rectangle(left, 4, Width - left - 4, Font.Height + 4), color, TextFormatFlags.Left);
            // The description uses 85% of the control's font size and starts 6 pixels below the
            // header band, wrapping words to the remaining height.
            using (var descriptionFont = new Font(Font.FontFamily, Font.Size * 0.85f, FontStyle.Regular))
                TextRenderer.DrawText(e.Graphics, DescriptionText, descriptionFont, new Rectangle(left, Font.Height + 10, Width - left - 4, Height - Font.Height - 12),
                    color, TextFormatFlags.Left | TextFormatFlags.WordBreak);
            if (Focused)
                ControlPaint.DrawFocusRectangle(e.Graphics, ClientRectangle);
        }
    }
}
