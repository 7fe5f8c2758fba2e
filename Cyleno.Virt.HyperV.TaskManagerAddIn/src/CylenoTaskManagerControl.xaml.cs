/*
 * WPF user control that forwards scope, errors and hiding to its tskManager element, so callers
 * reach tskManager only through these three methods.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace Cyleno.Virt.HyperV.TaskManagerAddIn
{
    /// <summary>
    /// Interaction logic for CylenoTaskManagerControl.xaml
    /// </summary>
    public partial class CylenoTaskManagerControl : UserControl
    {
        public CylenoTaskManagerControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Hands the list to tskManager as its Host, replacing any earlier value.
        /// </summary>
        public void SetCurrentScope(List<Dictionary<string, object>> param)
        {
            this.tskManager.Host = param;
        }

        public void SetError(Exception ex)
        {
            this.tskManager.Error(ex);
        }

        /// <summary>
        /// Only stops gathering; the Host set earlier stays in place.
        /// </summary>
        public void OnHide()
        {
            this.tskManager.StopGathering();
        }
    }
}
