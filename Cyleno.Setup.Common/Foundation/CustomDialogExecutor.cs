using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Cyleno.Setup.Common.Controls;
using Cyleno.Setup.MsiLibrary;

namespace Cyleno.Setup.Common.Foundation
{
    /// <summary>
    /// The check that the installer dialog behind a page would run on Next: every shown field of
    /// the page but a password must be filled and a port field must hold a port; then, for each
    /// selected product, the product's installer session runs the dialog that the page stands for.
    /// </summary>
    public class CustomDialogExecutor
    {
        private readonly VmDialogEngineParameter m_dialogEngineParam;

        public CustomDialogExecutor(VmDialogEngineParameter dialogEngineParam)
        {
            m_dialogEngineParam = dialogEngineParam;
        }

        /// <summary>
        /// The engine's dialogs (IDialogEngine.GetDialogList), set by the host.
        /// </summary>
        public List<VmDialog> Dialogs { get; set; }

        public bool ExecuteCheckCustomDialog(WizardPage page)
        {
            foreach (Control field in Fields(page).Where(field => field.Visible && field.Enabled))
            {
                var textBox = field as TextBox;
                if (textBox != null && (textBox.UseSystemPasswordChar || textBox.PasswordChar != '\0'))
                    continue;
                var portTextBox = field as PortTextBox;
                int port;
                if (portTextBox != null && !(int.TryParse(portTextBox.Text, out port) && port >= 1 && port <= 65535))
                    return Refuse(field, "Please enter a port number from 1 to 65535" + (portTextBox.Description == null ? "." : " for " + portTextBox.Description + "."));
                if (field.Text.Trim().Length == 0)
                    return Refuse(field, "Please fill in every field of this page.");
            }

            VmDialog dialog = Dialogs == null ? null : Dialogs.FirstOrDefault(d => d.CustomDialog.GetWizardPage() == page);
            if (dialog != null)
            {
                for (int productIndex = 0; productIndex < dialog.ProductDialogs.Count; productIndex++)
                {
                    if (string.IsNullOrEmpty(dialog.ProductDialogs[productIndex]) || !m_dialogEngineParam.SetupConfiguration.TryGetProductState(productIndex))
                        continue;
                    using (VmMsiInstall session = m_dialogEngineParam.PackageHandleProvider.GetInstallHandle(productIndex))
                        session.DoAction(dialog.ProductDialogs[productIndex]);
                }
            }
            return true;
        }

        private static IEnumerable<Control> Fields(Control parent)
        {
            foreach (Control control in parent.Controls)
            {
                if (control is TextBox || control is ComboBox)
                    yield return control;
                foreach (Control field in Fields(control))
                    yield return field;
            }
        }

        private bool Refuse(Control field, string message)
        {
            MessageBox.Show(m_dialogEngineParam.WizardController.MainFormHandle, message, "Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
            field.Focus();
            return false;
        }
    }
}
