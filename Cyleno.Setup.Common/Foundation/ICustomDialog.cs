using System.Collections.Generic;
using Cyleno.Setup.Common.Controls;

namespace Cyleno.Setup.Common.Foundation
{
    /// <summary>
    /// A page that a dialog engine puts into the wizard. The host calls IsDialogEnabled before the
    /// page would be shown (false skips it), DialogAction when it is shown and
    /// IsDialogPropertiesValid on Next. GetCustomDialog names, for a product, the installer dialog
    /// that the page stands for, whose check runs on Next (empty: none).
    /// </summary>
    public interface ICustomDialog
    {
        void DialogAction();
        string GetCustomDialog(int nProductIndex);
        List<object> GetDialogData();
        WizardPage GetWizardPage();
        bool IsDialogEnabled();
        bool IsDialogPropertiesValid();
        void SetDialogData(List<object> lstData);
    }
}
