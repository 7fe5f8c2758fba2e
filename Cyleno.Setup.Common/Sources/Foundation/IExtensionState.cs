namespace Cyleno.Setup.Common.Sources.Foundation
{
    /// <summary>
    /// Whether an extension of the suite is offered (visible) and chosen (selected).
    /// </summary>
    public interface IExtensionState
    {
        bool IsSelected { get; set; }
        bool IsVisible { get; set; }
    }
}
