using System.Collections.Generic;
using System.Linq;

namespace Cyleno.Setup.Common.Foundation
{
    /// <summary>
    /// The host's own pages that an engine places among its pages.
    /// </summary>
    public enum VmPredefinedDialog
    {
        MaintenancePage,
        MaintenanceForwardPage,
        PreInstallationPage,
        PreUpgradePage,
        WelcomePage,
        ProgressPage,
        CompletePage,
        ExitPage
    }

    /// <summary>
    /// One slot of the wizard: a host page or an engine's page.
    /// </summary>
    public class VmWizardPageInfo
    {
        public int Index { get; set; }
        public VmPredefinedDialog? PredefinedDialog { get; set; }
        public ICustomDialog CustomDialog { get; set; }
    }

    /// <summary>
    /// An engine's page with the installer dialog that it stands for in each product (empty: none).
    /// </summary>
    public class VmDialog
    {
        public ICustomDialog CustomDialog { get; set; }
        public List<string> ProductDialogs { get; set; }
    }

    /// <summary>
    /// Lays out the wizard's slots: the host pages take the slots given for them, the engine's
    /// pages fill the other slots in their order.
    /// </summary>
    public class VmDialogProcessor
    {
        private readonly List<ICustomDialog> m_customDialogs;
        private readonly int m_pageCount;
        private readonly int m_productCount;
        private readonly Dictionary<int, VmPredefinedDialog> m_predefinedDialogs;

        public VmDialogProcessor(List<ICustomDialog> customDialogs, int pageCount, int productCount, Dictionary<int, VmPredefinedDialog> predefinedDialogs)
        {
            m_customDialogs = customDialogs;
            m_pageCount = pageCount;
            m_productCount = productCount;
            m_predefinedDialogs = predefinedDialogs;
        }

        public List<VmWizardPageInfo> GetWizardPagesList()
        {
            var pages = new List<VmWizardPageInfo>();
            int customIndex = 0;
            for (int slot = 0; slot < m_pageCount; slot++)
            {
                VmPredefinedDialog predefinedDialog;
                if (m_predefinedDialogs.TryGetValue(slot, out predefinedDialog))
                    pages.Add(new VmWizardPageInfo { Index = slot, PredefinedDialog = predefinedDialog });
                else if (customIndex < m_customDialogs.Count)
                    pages.Add(new VmWizardPageInfo { Index = slot, CustomDialog = m_customDialogs[customIndex++] });
            }
            return pages;
        }

        public List<VmDialog> GetDialogList()
        {
            return m_customDialogs.Select(dialog => new VmDialog
                {
                    CustomDialog = dialog,
                    ProductDialogs = Enumerable.Range(0, m_productCount).Select(dialog.GetCustomDialog).ToList()
                }).ToList();
        }
    }
}
