namespace Cyleno.EMS.Core.Licensing
{
    /// <summary>
    /// Looks up a license property by its name
    /// </summary>
    internal delegate bool FindProperty<T>(string propertyName, out T val);
}
