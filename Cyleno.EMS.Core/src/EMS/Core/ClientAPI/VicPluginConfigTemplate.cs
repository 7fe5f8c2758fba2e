/*
 * Builds the plugin script-configuration XML that registers the extension's view. It has two fixed
 * layouts: version 1.0.0 and version 4.0. The caller's URL and icon URL are placed into the {0}
 * and {1} slots with string.Format.
 */
namespace Cyleno.EMS.Core.ClientAPI
{
    static class VicPluginConfigTemplate
    {
        /// <summary>
        /// Equals the key element in both templates, so callers can find the registered extension
        /// by the same string.
        /// </summary>
        public const string ExtensionKey = "com.cyleno.ves.plugin.Cyleno Virtualization Extensions";

        const string ConfigV10 = @"
<scriptConfiguration version='1.0.0'>
    <key>com.cyleno.ves.plugin.Cyleno Virtualization Extensions</key>
    <description>Cyleno Virtualization Extensions for VMware</description>
    <view parent='Inventory.Global'>
        <title locale='en'>Cyleno Virtualization Extensions</title>
        <url>{0}</url>
        <icon>{1}</icon>
    </view>
</scriptConfiguration>";

        /// <summary>
        /// Unlike the 1.0.0 layout, which places a view under 'Inventory.Global', this one places
        /// an extension under 'HomeView.Applications', adds name and vendor, and declares
        /// multiVCsupported false.
        /// </summary>
        const string ConfigV40 = @"
<scriptConfiguration version='4.0'>
    <key>com.cyleno.ves.plugin.Cyleno Virtualization Extensions</key>
    <description>Cyleno Virtualization Extensions</description>
    <name>Cyleno Virtualization Extensions</name>
    <vendor>Cyleno Software Group GmbH</vendor>
    <multiVCsupported>false</multiVCsupported>
    <extension parent='HomeView.Applications'>
        <title locale='en'>Cyleno Virtualization Extensions</title>
        <url>{0}</url>
        <icon>{1}</icon>
    </extension>
</scriptConfiguration>";

        /// <summary>
        /// Arguments are inserted verbatim into the url and icon elements.
        /// </summary>
        public static string GetScriptConfigyrationV10(string configyrationFileUrl, string iconUrl)
        {
            return string.Format(ConfigV10, configyrationFileUrl, iconUrl);
        }

        public static string GetScriptConfigyrationV40(string configyrationFileUrl, string iconUrl)
        {
            return string.Format(ConfigV40, configyrationFileUrl, iconUrl);
        }
    }
}
