/*
 * Builds the rows of the setup summary from the current configuration and entered properties. The
 * first row names each selected product and extension. The installation folder row is added when
 * Em, Web or Wc is chosen, followed by port rows for Em and Web. The rows are added in a fixed
 * order, so the returned list always keeps that order.
 */
using System.Collections.Generic;
using Cyleno.Setup.Common.Foundation;

namespace Cyleno.Setup.GaltaZo.Sources
{
    internal class SummaryInfoProvider
    {
        public static List<SummaryInfoItem> GetSummaryInfo(VmDialogEngineParameter dialogEngineParameter,
                                                           VmPropertyHandler propertyHandler)
        {
            List<SummaryInfoItem> result = new List<SummaryInfoItem>();

            List<string> listFeatures = new List<string>();
            for (int productIndex = 0; productIndex < dialogEngineParameter.SetupConfiguration.ProductCount; productIndex++)
                if (dialogEngineParameter.SetupConfiguration[productIndex])
                    listFeatures.Add(
                        dialogEngineParameter.SetupConfiguration.GetProductDisplayName(productIndex));
            // Extension titles are appended after the product names, so products come first in the
            // row.
            for (int index = 0; index < (int)dialogEngineParameter.SetupConfiguration.ExtensionsCount; index++)
                if (dialogEngineParameter.SetupConfiguration.GetExtensionState(index).IsSelected)
                    listFeatures.Add(dialogEngineParameter.SetupConfiguration.GetExtensionInfo(index).Title);
            // This row is added even when nothing is selected, and then it carries an empty array.
            result.Add(new SummaryInfoItem("Selected components:", listFeatures.ToArray()));

            // The folder row is needed if any one of these three products is selected.
            if (
                dialogEngineParameter.SetupConfiguration[ProductId.Em] ||
                dialogEngineParameter.SetupConfiguration[ProductId.Web] ||
                dialogEngineParameter.SetupConfiguration.TryGetProductState(ProductId.Wc)
                )
            {
                object dir = dialogEngineParameter.SettingsHandler.GetObject("rootdir");
                // If the "rootdir" setting is absent, the folder row is left out rather than shown
                // empty.
                if (dir != null)
                    result.Add(new SummaryInfoItem("Installation folder", new string[] { dir.ToString() }));
            }

            if (dialogEngineParameter.SetupConfiguration[ProductId.Em])
                result.Add(new SummaryInfoItem("VES port", new string[] { propertyHandler.Get("EmServerPort") }));

            if (dialogEngineParameter.SetupConfiguration[ProductId.Web])
                result.Add(new SummaryInfoItem("WEB UI port", new string[] { propertyHandler.Get("UiWebSitePort") }));

            return result;
        }
    }
}
