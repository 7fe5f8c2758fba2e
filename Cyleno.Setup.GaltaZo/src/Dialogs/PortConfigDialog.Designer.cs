namespace Cyleno.Setup.GaltaZo.Dialogs
{
    partial class PortConfigDialog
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
            this.wizardPagePorts = new Cyleno.Setup.Common.Controls.WizardPage();
            this.panelUISettings = new System.Windows.Forms.Panel();
            this.lblUIPortNumber = new System.Windows.Forms.Label();
            this.tbUIPortNumber = new Cyleno.Setup.Common.Controls.PortTextBox();
            this.panelVESSettings = new System.Windows.Forms.Panel();
            this.lblEMSPortNumber = new System.Windows.Forms.Label();
            this.tbEMSPortNumber = new Cyleno.Setup.Common.Controls.PortTextBox();
            this.wizard1.SuspendLayout();
            this.wizardPagePorts.SuspendLayout();
            this.panelUISettings.SuspendLayout();
            this.panelVESSettings.SuspendLayout();
            this.SuspendLayout();
            // 
            // wizard1
            // 
            this.wizard1.Controls.Add(this.wizardPagePorts);
            this.wizard1.Location = new System.Drawing.Point(0, 0);
            this.wizard1.Name = "wizard1";
            this.wizard1.Size = new System.Drawing.Size(539, 349);
            this.wizard1.SizeWizard = new System.Drawing.Size(555, 388);
            this.wizard1.TabIndex = 0;
            this.wizard1.WizardPages.AddRange(new Cyleno.Setup.Common.Controls.WizardPage[] {
            this.wizardPagePorts});
            // 
            // wizardPagePorts
            // 
            this.wizardPagePorts.Controls.Add(this.panelUISettings);
            this.wizardPagePorts.Controls.Add(this.panelVESSettings);
            this.wizardPagePorts.HeaderColor = System.Drawing.Color.FromArgb(((int)(((byte)(6)))), ((int)(((byte)(119)))), ((int)(((byte)(189)))));
            this.wizardPagePorts.HeaderFontColor = System.Drawing.Color.White;
            this.wizardPagePorts.Description = "Specify TCP ports which will be used by Cyleno Virtualization Extensions Service and Cyleno Virtualization Extensions UI.";
            this.wizardPagePorts.Location = new System.Drawing.Point(0, 0);
            this.wizardPagePorts.Name = "wizardPagePorts";
            this.wizardPagePorts.Size = new System.Drawing.Size(539, 301);
            this.wizardPagePorts.TabIndex = 11;
            this.wizardPagePorts.Title = "Port Selection";
            // 
            // panelUISettings
            // 
            this.panelUISettings.Controls.Add(this.lblUIPortNumber);
            this.panelUISettings.Controls.Add(this.tbUIPortNumber);
            this.panelUISettings.Location = new System.Drawing.Point(12, 110);
            this.panelUISettings.Name = "panelUISettings";
            this.panelUISettings.Size = new System.Drawing.Size(349, 38);
            this.panelUISettings.TabIndex = 5;
            // 
            // lblUIPortNumber
            // 
            this.lblUIPortNumber.AutoSize = true;
            this.lblUIPortNumber.Location = new System.Drawing.Point(3, 7);
            this.lblUIPortNumber.Name = "lblUIPortNumber";
            this.lblUIPortNumber.Size = new System.Drawing.Size(194, 13);
            this.lblUIPortNumber.TabIndex = 1;
            this.lblUIPortNumber.Text = "V&eeam Virtualization Extensions UI port:";
            // 
            // tbUIPortNumber
            // 
            this.tbUIPortNumber.Description = null;
            this.tbUIPortNumber.Location = new System.Drawing.Point(226, 4);
            this.tbUIPortNumber.Name = "tbUIPortNumber";
            this.tbUIPortNumber.Size = new System.Drawing.Size(100, 20);
            this.tbUIPortNumber.TabIndex = 3;
            this.tbUIPortNumber.Leave += new System.EventHandler(this.tbUIPortNumber_Leave);
            // 
            // panelVESSettings
            // 
            this.panelVESSettings.Controls.Add(this.lblEMSPortNumber);
            this.panelVESSettings.Controls.Add(this.tbEMSPortNumber);
            this.panelVESSettings.Location = new System.Drawing.Point(12, 69);
            this.panelVESSettings.Name = "panelVESSettings";
            this.panelVESSettings.Size = new System.Drawing.Size(349, 38);
            this.panelVESSettings.TabIndex = 4;
            // 
            // lblEMSPortNumber
            // 
            this.lblEMSPortNumber.AutoSize = true;
            this.lblEMSPortNumber.Location = new System.Drawing.Point(3, 15);
            this.lblEMSPortNumber.Name = "lblEMSPortNumber";
            this.lblEMSPortNumber.Size = new System.Drawing.Size(217, 13);
            this.lblEMSPortNumber.TabIndex = 0;
            this.lblEMSPortNumber.Text = "&Cyleno Virtualization Extensions service port:";
            // 
            // tbEMSPortNumber
            // 
            this.tbEMSPortNumber.Description = null;
            this.tbEMSPortNumber.Location = new System.Drawing.Point(226, 12);
            this.tbEMSPortNumber.Name = "tbEMSPortNumber";
            this.tbEMSPortNumber.Size = new System.Drawing.Size(100, 20);
            this.tbEMSPortNumber.TabIndex = 2;
            this.tbEMSPortNumber.Leave += new System.EventHandler(this.tbEMSPortNumber_Leave);
            // 
            // PortConfigDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(539, 349);
            this.Controls.Add(this.wizard1);
            this.Name = "PortConfigDialog";
            this.Text = "VmVEDialog_PortConfig";
            this.wizard1.ResumeLayout(false);
            this.wizardPagePorts.ResumeLayout(false);
            this.panelUISettings.ResumeLayout(false);
            this.panelUISettings.PerformLayout();
            this.panelVESSettings.ResumeLayout(false);
            this.panelVESSettings.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        private Cyleno.Setup.Common.Controls.WizardControl wizard1;
        private Cyleno.Setup.Common.Controls.WizardPage wizardPagePorts;
        private Cyleno.Setup.Common.Controls.PortTextBox tbUIPortNumber;
        private Cyleno.Setup.Common.Controls.PortTextBox tbEMSPortNumber;
        private System.Windows.Forms.Label lblUIPortNumber;
        private System.Windows.Forms.Label lblEMSPortNumber;
        private System.Windows.Forms.Panel panelUISettings;
        private System.Windows.Forms.Panel panelVESSettings;
    }
}
