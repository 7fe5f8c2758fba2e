using Cyleno.Setup.MsiLibrary;

namespace Cyleno.Setup.Common.Foundation
{
    /// <summary>
    /// What the host hands to a dialog engine: the setup configuration, the shared settings, the
    /// products' installer sessions, the wizard and the check of the installer dialogs.
    /// </summary>
    public class VmDialogEngineParameter
    {
        public VmDialogEngineParameter(SetupConfiguration setupConfiguration, PackageHandleProvider packageHandleProvider, WizardController wizardController)
        {
            SetupConfiguration = setupConfiguration;
            PackageHandleProvider = packageHandleProvider;
            WizardController = wizardController;
            SettingsHandler = new SettingsHandler();
            CustomDialogExecutor = new CustomDialogExecutor(this);
        }

        public SetupConfiguration SetupConfiguration { get; private set; }
        public SettingsHandler SettingsHandler { get; private set; }
        public PackageHandleProvider PackageHandleProvider { get; private set; }
        public WizardController WizardController { get; private set; }
        public CustomDialogExecutor CustomDialogExecutor { get; private set; }
    }

    /// <summary>
    /// Opens an installer session on a product's package.
    /// </summary>
    public class PackageHandleProvider
    {
        private readonly string[] m_packages;

        public PackageHandleProvider(string[] packages)
        {
            m_packages = packages;
        }

        public VmMsiInstall GetInstallHandle(int productIndex)
        {
            return new VmMsiInstall(m_packages[productIndex]);
        }
    }
}
