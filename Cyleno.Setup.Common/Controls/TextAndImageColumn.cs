/*
 * A DataGridView text column whose cells draw an optional image at the left edge, centred
 * vertically, and push their text right to make room for it. The column sets TextAndImageCell as
 * its template, so the grid makes the column's cells by cloning that cell.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Cyleno.Setup.Common.Controls
{
    /// <summary>
    /// A text column whose cells show an image before their text.
    /// </summary>
    public class TextAndImageColumn : DataGridViewTextBoxColumn
    {
        public TextAndImageColumn()
        {
            // The grid creates new cells for this column by cloning this template, so the
            // template's type and Image reach every new cell.
            CellTemplate = new TextAndImageCell();
        }
    }

    public class TextAndImageCell : DataGridViewTextBoxCell
    {
        public Image Image { get; set; }

        public override object Clone()
        {
            // base.Clone makes a cell of the same type but knows nothing of Image, so Image is
            // copied here; the copy shares the same Image object.
            var cell = (TextAndImageCell)base.Clone();
            cell.Image = Image;
            return cell;
        }

        protected override void Paint(Graphics graphics, Rectangle clipBounds, Rectangle cellBounds, int rowIndex, DataGridViewElementStates cellState,
            object value, object formattedValue, string errorText, DataGridViewCellStyle cellStyle,
            DataGridViewAdvancedBorderStyle advancedBorderStyle, DataGridViewPaintParts paintParts)
        {
            // The left padding becomes the image width plus 4, replacing any left padding in the
            // style: a 16-pixel image gives 20. Without an image it is 0.
            int imageWidth = Image == null ? 0 : Image.Width + 4;
            cellStyle.Padding = new Padding(imageWidth, cellStyle.Padding.Top, cellStyle.Padding.Right, cellStyle.Padding.Bottom);
            base.Paint(graphics, clipBounds, cellBounds, rowIndex, cellState, value, formattedValue, errorText, cellStyle, advancedBorderStyle, paintParts);
            // Drawn after base.Paint so the background the base paints does not cover the image;
            // it sits 2 pixels in from the cell's left edge.
            if (Image != null)
                graphics.DrawImage(Image, cellBounds.X + 2, cellBounds.Y + (cellBounds.Height - Image.Height) / 2, Image.Width, Image.Height);
        }
    }
}
