/*
 * Shows the management group's resource pools in a grid and lets the user pick one. DialogAction,
 * the Refresh button and the Retry link all call BeginPoolsEnumeration. That method hides the grid
 * and disables Back and Next, then a BackgroundWorker reads the pools from the management group on
 * the local machine. When the read finishes, the grid is refilled and a default row is selected,
 * or the failure panel is shown if the read threw. Selecting a row enables Next only for pools
 * whose status is OK, and IsDialogPropertiesValid stores the selected pool name under
 * "VesResPool".
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Linq;
using Cyleno.MPInstallLib;
using Microsoft.EnterpriseManagement;
using Cyleno.Setup.Common.Controls;
using Cyleno.Setup.Common.Foundation;
using Cyleno.Setup.GaltaZo.Properties;

namespace Cyleno.Setup.GaltaZo.Dialogs
{
	public partial class ResourcePoolDialog : Form, ICustomDialog
    {
        #region private fields

        /// <summary>
        /// Supplies the wizard controller, which drives the Back and Next buttons, and the settings
        /// that decide whether this page is shown.
        /// </summary>
        private readonly VmDialogEngineParameter m_dialogEngineParameter;
        /// <summary>
        /// Created once in the constructor and reused for every refresh. While a read runs, the
        /// Refresh button and the failure panel with its Retry link stay hidden, so a second
        /// RunWorkerAsync cannot start.
        /// </summary>
        private readonly BackgroundWorker m_poolWorker;
        /// <summary>
        /// Row that SelectDefaultPool selects after each load. It is reset to 0 on every populate.
        /// </summary>
        private int m_defaultPoolIndex;
        private readonly VmPropertyHandler m_propertyHandler;

        #endregion private fields

        #region ctor

        public ResourcePoolDialog(VmDialogEngineParameter dialogEngineParameter, VmPropertyHandler propertyHandler)
        {
            m_propertyHandler = propertyHandler;
            m_dialogEngineParameter = dialogEngineParameter;
            m_poolWorker = new BackgroundWorker();
            m_poolWorker.DoWork += m_poolWorker_DoWork;
            m_poolWorker.RunWorkerCompleted += m_poolWorker_RunWorkerCompleted;
            InitializeComponent();
            ConstructDataGrid();
        }

        #endregion ctor

        #region Private Methods

        /// <summary>
        /// BackgroundWorker raises this on the thread that started it, so the grid and panels can
        /// be touched directly. A DoWork exception arrives in e.Error.
        /// </summary>
        void m_poolWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                if (e.Result != null)
                {
                    // DoWork stores a List, so this cast to IList succeeds.
                    IList<ResourcePoolProjection> pools = e.Result as IList<ResourcePoolProjection>;
                    PopulateResourcePools(pools);
                    EndPoolsEnumeration();
                }
            }
            else
            {
                //enumeration failed
                SetUIErrorState();
            }
        }

        private void SetUIErrorState()
        {
            panelEnumerationFailed.Visible = true;
            panelRetrivingPools.Visible = false;
            btnRefresh.Visible = false;
            m_dialogEngineParameter.WizardController.SetNextButtonState(false);
            m_dialogEngineParameter.WizardController.SetBackButtonState(true);
        }

        /// <summary>
        /// Rows are cleared first, so a refresh replaces the list instead of appending to it.
        /// </summary>
        private void PopulateResourcePools(IList<ResourcePoolProjection> resourcePools)
        {
            dataGridViewPools.Rows.Clear();
            m_defaultPoolIndex = 0;
            foreach (var resourcePool in resourcePools)
            {
                var poolStatus = GetPoolStatus(resourcePool);
                // Mono's DataGridView may select a row that Rows.Add(values) adds before its values
                // are in, so the selection handler would read no status: the row gets them first.
                var row = new DataGridViewRow();
                row.CreateCells(dataGridViewPools, resourcePool.Name, poolStatus.Item1);
                int index = dataGridViewPools.Rows.Add(row);
                // Status column cells carry the OK flag from GetPoolStatus as their Tag.
                dataGridViewPools.Rows[index].Cells[1].Tag = poolStatus.Item3;//if status Ok
                ((TextAndImageCell)dataGridViewPools.Rows[index].Cells[1]).Image = poolStatus.Item2;
                // The last matching name wins: for pools "A", "Cyleno Pool", "B", "my cyleno" the
                // default index ends at 3.
                if (resourcePool.Name.IndexOf("cyleno", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    m_defaultPoolIndex = index;
                }
            }
        }

        /// <summary>
        /// Returns display text, icon and OK flag. A pool holding any contained ZentaRia server
        /// gets the error status, and an empty pool is OK. The text returned here is what the
        /// selection handler later compares against.
        /// </summary>
        private Tuple<string, Image, bool> GetPoolStatus(ResourcePoolProjection resourcePool)
        {
            if (resourcePool.GetContainedZentaRiaServers().Count > 0)
            {
                return Tuple.Create(Resources.IDS_RES_POOL_TABLE_STATUS_ERROR, (Image)Resources.iconError.ToBitmap(), false);
            }
            return Tuple.Create(Resources.IDS_RES_POOL_TABLE_STATUS_OK, (Image)Resources.iconOK.ToBitmap(), true);
        }

        private void m_poolWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // ToList runs the whole read inside the worker, so no lazy enumeration reaches the UI
            // thread.
            e.Result = ResourcePoolProjection.Read(new ManagementGroup(Environment.MachineName)).ToList();
        }

        /// <summary>
        /// Both wizard buttons stay disabled for the whole read. EndPoolsEnumeration re-enables
        /// Back, and SetUIErrorState re-enables Back on failure.
        /// </summary>
        private void BeginPoolsEnumeration()
        {
            panelRetrivingPools.Visible = true;
            panelWarning.Visible = false;
            panelEnumerationFailed.Visible = false;
            dataGridViewPools.Visible = false;
            btnRefresh.Visible = false;
            m_dialogEngineParameter.WizardController.SetNextButtonState(false);
            m_dialogEngineParameter.WizardController.SetBackButtonState(false);
            m_poolWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Next is not set here. Selecting the default row raises RowStateChanged, which enables
        /// Next or shows the warning.
        /// </summary>
        private void EndPoolsEnumeration()
        {
            panelRetrivingPools.Visible = false;
            dataGridViewPools.Visible = true;
            SelectDefaultPool();
            m_dialogEngineParameter.WizardController.SetBackButtonState(true);
            btnRefresh.Visible = true;
        }

        private void SelectDefaultPool()
        {
            // With no pools, no row is selected, so Next stays disabled from
            // BeginPoolsEnumeration.
            if (dataGridViewPools.Rows.Count > 0)
            {
                dataGridViewPools.Rows[m_defaultPoolIndex].Selected = true;
            }
        }

        /// <summary>
        /// Column order is fixed: index 0 holds the pool name and index 1 the status.
        /// PopulateResourcePools, the selection handler and IsDialogPropertiesValid all read cells
        /// by these indexes.
        /// </summary>
        private void ConstructDataGrid()
        {
            // Mono's DataGridView cannot size an inserted column while the new-row placeholder
            // exists, so that row goes before the columns come (it is turned off below anyway).
            dataGridViewPools.AllowUserToAddRows = false;

            DataGridViewColumn poolNameColumn = new DataGridViewColumn(new DataGridViewTextBoxCell())
            {
                Name = Resources.IDS_RES_POOL_TABLE_POOLNAME,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill
            };
            dataGridViewPools.Columns.Insert(0, poolNameColumn);
            // TextAndImageColumn cells are cast to TextAndImageCell when the status icon is set.
            DataGridViewColumn poolStatusColumn = new TextAndImageColumn
            {
                Name = Resources.IDS_RES_POOL_TABLE_POOLSTATUS,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCellsExceptHeader
            };
            dataGridViewPools.Columns.Insert(1, poolStatusColumn);
            dataGridViewPools.RowHeadersVisible = false;
            dataGridViewPools.ReadOnly = true;
            dataGridViewPools.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
            dataGridViewPools.AllowUserToResizeRows = false;
            dataGridViewPools.AllowUserToOrderColumns = false;
            dataGridViewPools.AllowUserToDeleteRows = false;
            dataGridViewPools.AllowUserToAddRows = false;
            dataGridViewPools.Columns[1].Resizable = DataGridViewTriState.False;
            dataGridViewPools.CellBorderStyle = DataGridViewCellBorderStyle.Raised;
        }

        #endregion Private Methods

        #region ICustomDialog

	    /// <summary>
	    /// Every call starts a fresh read of the pools.
	    /// </summary>
	    public void DialogAction()
	    {
	        m_dialogEngineParameter.WizardController.SetNextButtonState(false);
	        BeginPoolsEnumeration();
	    }

	   public string GetCustomDialog(int nProductIndex)
	    {
			return String.Empty;
	    }

		public List<object> GetDialogData()
		{
			return new List<object>();
		}

        public Cyleno.Setup.Common.Controls.WizardPage GetWizardPage()
        {
            return wizardPageResourcePool;
        }

        /// <summary>
        /// The page appears only when the "VICAutodeploy" setting is true.
        /// </summary>
        public bool IsDialogEnabled()
        {
			return m_dialogEngineParameter.SettingsHandler.CheckBoolObject("VICAutodeploy");
        }

        public bool IsDialogPropertiesValid()
        {
            // Always returns true, because Next can only be enabled after an OK row is selected.
            // The value stored is the name in column 0 of that row.
            m_propertyHandler.Add("VesResPool", dataGridViewPools.SelectedRows[0].Cells[0].Value.ToString());
            return true;
        }

        public void SetDialogData(List<object> lstData)
        {
        }

		#endregion

		#region UI

        private void btnRefresh_Click(object sender, EventArgs e)
        {
            BeginPoolsEnumeration();
        }

        /// <summary>
        /// Next and the warning panel follow whichever row becomes selected, whether that is the
        /// default selection or a click.
        /// </summary>
        private void dataGridViewPools_RowStateChanged(object sender, DataGridViewRowStateChangedEventArgs e)
        {
            // Mono reports the row's whole state as the change, so the Selected flag is tested.
            if ((e.StateChanged & DataGridViewElementStates.Selected) != 0)
            {
                // The decision uses the cell's text, not its Tag, so it matches only the exact OK
                // string from GetPoolStatus.
                if (e.Row.Cells[1].Value.ToString().Equals(Resources.IDS_RES_POOL_TABLE_STATUS_OK))
                {
                    m_dialogEngineParameter.WizardController.SetNextButtonState(true);
                    panelWarning.Visible = false;
                }
                else
                {
                    m_dialogEngineParameter.WizardController.SetNextButtonState(false);
                    panelWarning.Visible = true;
                }
            }
        }

        private void linkTryAgain_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            BeginPoolsEnumeration();
        }

        #endregion UI

    }
}
