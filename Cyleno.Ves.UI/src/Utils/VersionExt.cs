namespace Cyleno.Ves.UI.Utils
{
  using System;

  public static class VersionExt
  {
    /// <summary>
    /// Compares Version self format c.ex 7.5.1.124 with version b format 7.5.1.599 (comparing only first three digits of the revisions)
    /// </summary>
    public static int CompareToWithoutRevision(this Version self, Version value)
    {
      if (null == self)
      {
        throw new ArgumentNullException("self");
      }

      if (null == value)
      {
        throw new ArgumentNullException("value");
      }

      Version current = new Version(self.Major, self.Minor, self.Build);

      // Both parts must have a Build; a Version built from two parts has Build -1 and would throw
      // here.
      Version other = new Version(value.Major, value.Minor, value.Build);

      return current.CompareTo(other);
    }
  }
}
