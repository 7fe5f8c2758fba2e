namespace Cyleno.Setup.GaltaZo.Dialogs
{
    partial class VICDeployTypeDialog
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
            this.wizardPageVICDeployType = new Cyleno.Setup.Common.Controls.WizardPage();
            this.panelCmdLinks = new System.Windows.Forms.Panel();
            this.cmdLinkManualDeploy = new Cyleno.Setup.Common.Controls.CommandLink();
            this.cmdLinkAutoDeploy = new Cyleno.Setup.Common.Controls.CommandLink();
            this.wizard1.SuspendLayout();
            this.wizardPageVICDeployType.SuspendLayout();
            this.panelCmdLinks.SuspendLayout();
            this.SuspendLayout();
            // 
            // wizard1
            // 
            this.wizard1.Controls.Add(this.wizardPageVICDeployType);
            this.wizard1.Location = new System.Drawing.Point(0, 0);
            this.wizard1.Name = "wizard1";
            this.wizard1.Size = new System.Drawing.Size(539, 349);
            this.wizard1.SizeWizard = new System.Drawing.Size(555, 388);
            this.wizard1.TabIndex = 0;
            this.wizard1.WizardPages.AddRange(new Cyleno.Setup.Common.Controls.WizardPage[] {
            this.wizardPageVICDeployType});
            // 
            // wizardPageVICDeployType
            // 
            this.wizardPageVICDeployType.Controls.Add(this.panelCmdLinks);
            this.wizardPageVICDeployType.HeaderColor = System.Drawing.Color.FromArgb(6, 119, 189);
            this.wizardPageVICDeployType.HeaderFontColor = System.Drawing.Color.White;
            this.wizardPageVICDeployType.Description = "Please select VMware Collector deployment type.";
            this.wizardPageVICDeployType.Location = new System.Drawing.Point(0, 0);
            this.wizardPageVICDeployType.Name = "wizardPageVICDeployType";
            this.wizardPageVICDeployType.Size = new System.Drawing.Size(539, 301);
            this.wizardPageVICDeployType.TabIndex = 11;
            this.wizardPageVICDeployType.Title = "Cyleno VMware Collector Deployment Type";
            // 
            // panelCmdLinks
            // 
            this.panelCmdLinks.Controls.Add(this.cmdLinkManualDeploy);
            this.panelCmdLinks.Controls.Add(this.cmdLinkAutoDeploy);
            this.panelCmdLinks.Location = new System.Drawing.Point(8, 72);
            this.panelCmdLinks.Name = "panelCmdLinks";
            this.panelCmdLinks.Size = new System.Drawing.Size(521, 212);
            this.panelCmdLinks.TabIndex = 2;
            // 
            // cmdLinkManualDeploy
            // 
            this.cmdLinkManualDeploy.DescriptionText = "A VMware Collector will be installed on this server. Additional VMware Collectors (if required) should be manually installed on other servers.";
            this.cmdLinkManualDeploy.Font = new System.Drawing.Font("Tahoma", 9.75F, System.Drawing.FontStyle.Bold);
            this.cmdLinkManualDeploy.HeaderText = "&Manual";
            this.cmdLinkManualDeploy.Image = Cyleno.Setup.GaltaZo.Properties.Resources.Setup;
            this.cmdLinkManualDeploy.ImageScalingSize = new System.Drawing.Size(64, 64);
            this.cmdLinkManualDeploy.ImageVerticalAlign = Cyleno.Setup.Common.Controls.CommandLink.VerticalAlign.Middle;
            this.cmdLinkManualDeploy.Location = new System.Drawing.Point(9, 22);
            this.cmdLinkManualDeploy.Name = "cmdLinkManualDeploy";
            this.cmdLinkManualDeploy.Size = new System.Drawing.Size(505, 71);
            this.cmdLinkManualDeploy.TabIndex = 0;
            this.cmdLinkManualDeploy.Click += new System.EventHandler(this.cmdLinkManualDeploy_Click);
            // 
            // cmdLinkAutoDeploy
            // 
            this.cmdLinkAutoDeploy.DescriptionText = "SCOM Resource Pool will be selected for VMware monitoring. Collectors will be deployed on the resource pool members.";
            this.cmdLinkAutoDeploy.Font = new System.Drawing.Font("Tahoma", 9.75F, System.Drawing.FontStyle.Bold);
            this.cmdLinkAutoDeploy.HeaderText = "&Autodeploy (Managed by SCOM)";
            this.cmdLinkAutoDeploy.Image = Cyleno.Setup.GaltaZo.Properties.Resources.Gear;
            this.cmdLinkAutoDeploy.ImageScalingSize = new System.Drawing.Size(64, 64);
            this.cmdLinkAutoDeploy.ImageVerticalAlign = Cyleno.Setup.Common.Controls.CommandLink.VerticalAlign.Middle;
            this.cmdLinkAutoDeploy.Location = new System.Drawing.Point(9, 125);
            this.cmdLinkAutoDeploy.Name = "cmdLinkAutoDeploy";
            this.cmdLinkAutoDeploy.Size = new System.Drawing.Size(505, 71);
            this.cmdLinkAutoDeploy.TabIndex = 1;
            this.cmdLinkAutoDeploy.Click += new System.EventHandler(this.cmdLinkAutoDeploy_Click);
            // 
            // VICDeployTypeDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(539, 349);
            this.Controls.Add(this.wizard1);
            this.Name = "VICDeployTypeDialog";
            this.Text = "VICDeployTypeDialog";
            this.wizard1.ResumeLayout(false);
            this.wizardPageVICDeployType.ResumeLayout(false);
            this.panelCmdLinks.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion

        private Cyleno.Setup.Common.Controls.WizardControl wizard1;
        private Cyleno.Setup.Common.Controls.WizardPage wizardPageVICDeployType;
        private Cyleno.Setup.Common.Controls.CommandLink cmdLinkAutoDeploy;
        private Cyleno.Setup.Common.Controls.CommandLink cmdLinkManualDeploy;
        private System.Windows.Forms.Panel panelCmdLinks;
    }
}
