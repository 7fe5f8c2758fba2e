/*
 * Checks whether a collector's version is at least 6.0, the threshold for datastore support.
 */
namespace Cyleno.Ves.UI.Utils
{
  using System;
  using EMS.ClientApi.Ext.View;

  public static class VemCollectorExt
  {
    public static bool IsDatastoreSupport(this VemCollector collector)
    {
      var datastoreVersion = new Version(6, 0);
      // Throws if Version is null or unparsable. For example, "5.5" returns false, while "6.0" and
      // "6.1.2" return true.
      var collectorVersion = new Version(collector.Version);
      return collectorVersion >= datastoreVersion;
    }
  }
}
