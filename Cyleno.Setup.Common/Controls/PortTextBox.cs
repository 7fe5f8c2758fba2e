using System.Windows.Forms;

namespace Cyleno.Setup.Common.Controls
{
    /// <summary>
    /// A text box for a TCP port number: it takes digits only, five at most. Description names the
    /// port in messages about it.
    /// </summary>
    public class PortTextBox : TextBox
    {
        public PortTextBox()
        {
            MaxLength = 5;
        }

        public string Description { get; set; }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            e.Handled = !char.IsDigit(e.KeyChar) && !char.IsControl(e.KeyChar);
            base.OnKeyPress(e);
        }
    }
}
