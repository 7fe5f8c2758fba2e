namespace Cyleno.Setup.GaltaZo.Dialogs
{
    partial class ResourcePoolDialog
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.wizard1 = new Cyleno.Setup.Common.Controls.WizardControl();
            this.wizardPageResourcePool = new Cyleno.Setup.Common.Controls.WizardPage();
            this.panelEnumerationFailed = new System.Windows.Forms.Panel();
            this.linkTryAgain = new System.Windows.Forms.LinkLabel();
            this.lblEnuerationFailed = new System.Windows.Forms.Label();
            this.panelWarning = new System.Windows.Forms.Panel();
            this.pbWarning = new System.Windows.Forms.PictureBox();
            this.lblWarning = new System.Windows.Forms.Label();
            this.panelRetrivingPools = new System.Windows.Forms.Panel();
            this.lblRetrivingPools = new System.Windows.Forms.Label();
            this.pbRetrivingPools = new System.Windows.Forms.PictureBox();
            this.btnRefresh = new System.Windows.Forms.Button();
            this.dataGridViewPools = new System.Windows.Forms.DataGridView();
            this.wizard1.SuspendLayout();
            this.wizardPageResourcePool.SuspendLayout();
            this.panelEnumerationFailed.SuspendLayout();
            this.panelWarning.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pbWarning)).BeginInit();
            this.panelRetrivingPools.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pbRetrivingPools)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridViewPools)).BeginInit();
            this.SuspendLayout();
            // 
            // wizard1
            // 
            this.wizard1.Controls.Add(this.wizardPageResourcePool);
            this.wizard1.Location = new System.Drawing.Point(0, 0);
            this.wizard1.Name = "wizard1";
            this.wizard1.Size = new System.Drawing.Size(539, 349);
            this.wizard1.SizeWizard = new System.Drawing.Size(555, 388);
            this.wizard1.TabIndex = 0;
            this.wizard1.WizardPages.AddRange(new Cyleno.Setup.Common.Controls.WizardPage[] {
            this.wizardPageResourcePool});
            // 
            // wizardPageResourcePool
            // 
            this.wizardPageResourcePool.Controls.Add(this.panelEnumerationFailed);
            this.wizardPageResourcePool.Controls.Add(this.panelWarning);
            this.wizardPageResourcePool.Controls.Add(this.panelRetrivingPools);
            this.wizardPageResourcePool.Controls.Add(this.btnRefresh);
            this.wizardPageResourcePool.Controls.Add(this.dataGridViewPools);
            this.wizardPageResourcePool.HeaderColor = System.Drawing.Color.FromArgb(6, 119, 189);
            this.wizardPageResourcePool.HeaderFontColor = System.Drawing.Color.White;
            this.wizardPageResourcePool.Description = "Please choose a Management Server Resource Pool from the list.";
            this.wizardPageResourcePool.Location = new System.Drawing.Point(0, 0);
            this.wizardPageResourcePool.Name = "wizardPageResourcePool";
            this.wizardPageResourcePool.Size = new System.Drawing.Size(539, 301);
            this.wizardPageResourcePool.TabIndex = 11;
            this.wizardPageResourcePool.Title = "Management Servers Resource Pool for Cyleno VMware Monitoring";
            // 
            // panelEnumerationFailed
            // 
            this.panelEnumerationFailed.Controls.Add(this.linkTryAgain);
            this.panelEnumerationFailed.Controls.Add(this.lblEnuerationFailed);
            this.panelEnumerationFailed.Location = new System.Drawing.Point(12, 120);
            this.panelEnumerationFailed.Name = "panelEnumerationFailed";
            this.panelEnumerationFailed.Size = new System.Drawing.Size(515, 100);
            this.panelEnumerationFailed.TabIndex = 8;
            this.panelEnumerationFailed.Visible = false;
            // 
            // linkTryAgain
            // 
            this.linkTryAgain.AutoSize = true;
            this.linkTryAgain.Location = new System.Drawing.Point(243, 60);
            this.linkTryAgain.Name = "linkTryAgain";
            this.linkTryAgain.Size = new System.Drawing.Size(32, 13);
            this.linkTryAgain.TabIndex = 1;
            this.linkTryAgain.TabStop = true;
            this.linkTryAgain.Text = "Retry";
            this.linkTryAgain.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkTryAgain_LinkClicked);
            // 
            // lblEnuerationFailed
            // 
            this.lblEnuerationFailed.Location = new System.Drawing.Point(10, 26);
            this.lblEnuerationFailed.Name = "lblEnuerationFailed";
            this.lblEnuerationFailed.Size = new System.Drawing.Size(493, 34);
            this.lblEnuerationFailed.TabIndex = 0;
            this.lblEnuerationFailed.Text = "Cannot enumerate Management Servers in the Resource Pool. Make sure that Management Servers are available and try again or choose another Collector deployment type.";
            this.lblEnuerationFailed.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // panelWarning
            // 
            this.panelWarning.Controls.Add(this.pbWarning);
            this.panelWarning.Controls.Add(this.lblWarning);
            this.panelWarning.Location = new System.Drawing.Point(12, 265);
            this.panelWarning.Name = "panelWarning";
            this.panelWarning.Size = new System.Drawing.Size(434, 28);
            this.panelWarning.TabIndex = 7;
            this.panelWarning.Visible = false;
            // 
            // pbWarning
            // 
            this.pbWarning.Image = global::Cyleno.Setup.GaltaZo.Properties.Resources.warning;
            this.pbWarning.Location = new System.Drawing.Point(6, 7);
            this.pbWarning.Name = "pbWarning";
            this.pbWarning.Size = new System.Drawing.Size(16, 16);
            this.pbWarning.TabIndex = 5;
            this.pbWarning.TabStop = false;
            // 
            // lblWarning
            // 
            this.lblWarning.AutoSize = true;
            this.lblWarning.Location = new System.Drawing.Point(28, 10);
            this.lblWarning.Name = "lblWarning";
            this.lblWarning.Size = new System.Drawing.Size(364, 13);
            this.lblWarning.TabIndex = 6;
            this.lblWarning.Text = "This pool is already configured for VMware monitoring and managed by VES";
            // 
            // panelRetrivingPools
            // 
            this.panelRetrivingPools.Controls.Add(this.lblRetrivingPools);
            this.panelRetrivingPools.Controls.Add(this.pbRetrivingPools);
            this.panelRetrivingPools.Location = new System.Drawing.Point(180, 120);
            this.panelRetrivingPools.Name = "panelRetrivingPools";
            this.panelRetrivingPools.Size = new System.Drawing.Size(200, 100);
            this.panelRetrivingPools.TabIndex = 4;
            // 
            // lblRetrivingPools
            // 
            this.lblRetrivingPools.AutoSize = true;
            this.lblRetrivingPools.Location = new System.Drawing.Point(24, 31);
            this.lblRetrivingPools.Name = "lblRetrivingPools";
            this.lblRetrivingPools.Size = new System.Drawing.Size(136, 13);
            this.lblRetrivingPools.TabIndex = 2;
            this.lblRetrivingPools.Text = "Retrieving resource pools...";
            // 
            // pbRetrivingPools
            // 
            this.pbRetrivingPools.Image = global::Cyleno.Setup.GaltaZo.Properties.Resources.loading24transparent;
            this.pbRetrivingPools.Location = new System.Drawing.Point(93, 47);
            this.pbRetrivingPools.Name = "pbRetrivingPools";
            this.pbRetrivingPools.Size = new System.Drawing.Size(24, 24);
            this.pbRetrivingPools.TabIndex = 3;
            this.pbRetrivingPools.TabStop = false;
            // 
            // btnRefresh
            // 
            this.btnRefresh.Location = new System.Drawing.Point(452, 269);
            this.btnRefresh.Name = "btnRefresh";
            this.btnRefresh.Size = new System.Drawing.Size(75, 23);
            this.btnRefresh.TabIndex = 1;
            this.btnRefresh.Text = "&Refresh";
            this.btnRefresh.UseVisualStyleBackColor = true;
            this.btnRefresh.Click += new System.EventHandler(this.btnRefresh_Click);
            // 
            // dataGridViewPools
            // 
            this.dataGridViewPools.BackgroundColor = System.Drawing.Color.White;
            this.dataGridViewPools.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridViewPools.Location = new System.Drawing.Point(12, 71);
            this.dataGridViewPools.MultiSelect = false;
            this.dataGridViewPools.Name = "dataGridViewPools";
            this.dataGridViewPools.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.dataGridViewPools.Size = new System.Drawing.Size(515, 188);
            this.dataGridViewPools.TabIndex = 0;
            this.dataGridViewPools.Visible = false;
            this.dataGridViewPools.RowStateChanged += new System.Windows.Forms.DataGridViewRowStateChangedEventHandler(this.dataGridViewPools_RowStateChanged);
            // 
            // ResourcePoolDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(539, 349);
            this.Controls.Add(this.wizard1);
            this.Name = "ResourcePoolDialog";
            this.Text = "ResourcePoolDialog";
            this.wizard1.ResumeLayout(false);
            this.wizardPageResourcePool.ResumeLayout(false);
            this.panelEnumerationFailed.ResumeLayout(false);
            this.panelEnumerationFailed.PerformLayout();
            this.panelWarning.ResumeLayout(false);
            this.panelWarning.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pbWarning)).EndInit();
            this.panelRetrivingPools.ResumeLayout(false);
            this.panelRetrivingPools.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pbRetrivingPools)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridViewPools)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        private Cyleno.Setup.Common.Controls.WizardControl wizard1;
        private Cyleno.Setup.Common.Controls.WizardPage wizardPageResourcePool;
        private System.Windows.Forms.Button btnRefresh;
        private System.Windows.Forms.DataGridView dataGridViewPools;
        private System.Windows.Forms.Panel panelRetrivingPools;
        private System.Windows.Forms.Label lblRetrivingPools;
        private System.Windows.Forms.PictureBox pbRetrivingPools;
        private System.Windows.Forms.Label lblWarning;
        private System.Windows.Forms.Panel panelWarning;
        private System.Windows.Forms.PictureBox pbWarning;
        private System.Windows.Forms.Panel panelEnumerationFailed;
        private System.Windows.Forms.LinkLabel linkTryAgain;
        private System.Windows.Forms.Label lblEnuerationFailed;
    }
}
