namespace Cyleno.Visualization.Library.Controls.CommonControls
{
    /// <summary>The widgets' layout root: a dock panel whose last child fills the rest.</summary>
    public class DockPanel : System.Windows.Controls.DockPanel
    {
    }
}
