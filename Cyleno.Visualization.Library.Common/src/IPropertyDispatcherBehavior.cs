namespace Cyleno.Visualization.Library.Common
{
    /// <summary>What PropertyDispatcher does with its input to give its output.</summary>
    public interface IPropertyDispatcherBehavior
    {
        object Perform(object inputObject);
    }
}
