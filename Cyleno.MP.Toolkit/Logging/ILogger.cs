namespace Cyleno.MP.Toolkit.Logging
{
    /// <summary>
    /// A logger of one trace category.
    /// </summary>
    public interface ILogger
    {
        void WriteLine(string message);
    }
}
