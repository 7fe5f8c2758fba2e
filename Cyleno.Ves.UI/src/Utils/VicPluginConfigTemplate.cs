/*
 * Builds vSphere client plugin script configuration XML in two template formats, filling in the
 * plugin page URL and, for the 4.0 format, an icon URL.
 */
namespace Cyleno.Ves.UI.Utils
{
  internal static class VicPluginConfigTemplate
  {
    /// <summary>
    /// Matches the key element text embedded in both templates.
    /// </summary>
    public const string ExtensionKey = "com.cyleno.ves.plugin.Cyleno Virtualization Extensions";

    /// <summary>
    /// Legacy 1.0 format, which places the plugin under the global inventory view. {0} receives the
    /// page URL.
    /// </summary>
    private const string ConfigV10 =
      "<scriptConfiguration version='1.0.0'>\r\n" +
      "    <key>com.cyleno.ves.plugin.Cyleno Virtualization Extensions</key>\r\n" +
      "    <description>Cyleno Management Pack for System Center</description>\r\n" +
      "    <view parent='Inventory.Global'>\r\n" +
      "        <title locale='en'>Cyleno Management Pack</title>\r\n" +
      "        <url>{0}</url>\r\n" +
      "    </view>\r\n" +
      "</scriptConfiguration>";

    /// <summary>
    /// 4.0 format, which places the plugin under Home &gt; Applications. {0} receives the page URL
    /// and {1} the icon URL. Because string.Format is used, any other literal brace added to either
    /// template must be doubled.
    /// </summary>
    private const string ConfigV40 =
      "<scriptConfiguration version='4.0'>\r\n" +
      "    <key>com.cyleno.ves.plugin.Cyleno Virtualization Extensions</key>\r\n" +
      "    <description>Cyleno Management Pack for System Center</description>\r\n" +
      "    <name>Cyleno Management Pack</name>\r\n" +
      "    <vendor>Cyleno Software Group GmbH</vendor>\r\n" +
      "    <multiVCsupported>false</multiVCsupported>\r\n" +
      "    <extension parent='HomeView.Applications'>\r\n" +
      "        <title locale='en'>Cyleno Management Pack</title>\r\n" +
      "        <url>{0}</url>\r\n" +
      "        <icon>{1}</icon>\r\n" +
      "    </extension>\r\n" +
      "</scriptConfiguration>";


    public static string GetScriptConfigyrationV10(string configyrationFileUrl)
    {
      return string.Format(ConfigV10, configyrationFileUrl);
    }
    
    public static string GetScriptConfigyrationV40(string configyrationFileUrl, string iconUrl)
    {
      return string.Format(ConfigV40, configyrationFileUrl, iconUrl);
    }
  }
}
