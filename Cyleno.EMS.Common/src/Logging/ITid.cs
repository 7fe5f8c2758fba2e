namespace Cyleno.EMS.Common.Logging
{
    /// <summary>
    /// Trace category tag.
    /// </summary>
    public interface ITid
    {
        string FullName { get; }
        string ShortName { get; }
    }
}
