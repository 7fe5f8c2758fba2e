using System;
using System.Collections.Generic;

namespace Cyleno.Setup.Common.Foundation
{
    /// <summary>
    /// A product suite's plug-in of the setup host: it builds the wizard pages, holds the values
    /// that they collect and runs the suite's steps of the installation.
    /// </summary>
    public interface IDialogEngine
    {
        void Initialize(VmDialogEngineParameter dialogEngineParam, int nProductCount);
        List<VmWizardPageInfo> GetWizardPagesList();
        List<VmDialog> GetDialogList();
        string GetPropertyValue(string strPropertyAlias);
        List<object> GetInstallStagePrereqParameter(string strParamName);
        string GetDefaultPath();
        bool LaunchCondition();
        ExternalDialogCheckDelegate GetExternalCheckAction(VmPredefinedDialog predefinedDialogID);
        void ExecuteUninstall();
        List<SummaryInfoItem> GetSummaryInfo();
        void InstallExtension(ProgressEventFunc progressEvent, int extensionIndex);
        void CompleteAction();
        void PostInstallAction(ProgressEventFunc progressEvent);
        void ProductInstalledAction(int productIndex);
        string GetHelpUrlForPredefinedDialog(VmPredefinedDialog predefinedDialogID);
        WizardPagePallete GetPagePallete();
        Tuple<string, string> GetThirdPartyLicenseOptions();
    }
}
