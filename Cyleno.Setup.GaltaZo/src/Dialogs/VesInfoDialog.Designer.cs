namespace Cyleno.Setup.GaltaZo.Dialogs
{
    partial class VESInfoDialog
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
            this.wizardPageVESInfo = new Cyleno.Setup.Common.Controls.WizardPage();
            this.tbVESPort = new Cyleno.Setup.Common.Controls.PortTextBox();
            this.tbVESName = new System.Windows.Forms.TextBox();
            this.lblVESPort = new System.Windows.Forms.Label();
            this.lblVESName = new System.Windows.Forms.Label();
            this.wizard1.SuspendLayout();
            this.wizardPageVESInfo.SuspendLayout();
            this.SuspendLayout();
            // 
            // wizard1
            // 
            this.wizard1.Controls.Add(this.wizardPageVESInfo);
            this.wizard1.Location = new System.Drawing.Point(0, 0);
            this.wizard1.Name = "wizard1";
            this.wizard1.Size = new System.Drawing.Size(539, 349);
            this.wizard1.SizeWizard = new System.Drawing.Size(555, 388);
            this.wizard1.TabIndex = 0;
            this.wizard1.WizardPages.AddRange(new Cyleno.Setup.Common.Controls.WizardPage[] {
            this.wizardPageVESInfo});
            // 
            // wizardPageVESInfo
            // 
            this.wizardPageVESInfo.Controls.Add(this.tbVESPort);
            this.wizardPageVESInfo.Controls.Add(this.tbVESName);
            this.wizardPageVESInfo.Controls.Add(this.lblVESPort);
            this.wizardPageVESInfo.Controls.Add(this.lblVESName);
            this.wizardPageVESInfo.HeaderColor = System.Drawing.Color.FromArgb(6, 119, 189);
            this.wizardPageVESInfo.HeaderFontColor = System.Drawing.Color.White;
            this.wizardPageVESInfo.Description = "Please provide name of Cyleno Virtualization Extensions server and port number for communications.";
            this.wizardPageVESInfo.Location = new System.Drawing.Point(0, 0);
            this.wizardPageVESInfo.Name = "wizardPageVESInfo";
            this.wizardPageVESInfo.Size = new System.Drawing.Size(539, 301);
            this.wizardPageVESInfo.TabIndex = 11;
            this.wizardPageVESInfo.Title = "Cyleno Virtualization Extensions Information";
            // 
            // tbVESPort
            // 
            this.tbVESPort.Description = null;
            this.tbVESPort.Location = new System.Drawing.Point(240, 120);
            this.tbVESPort.Name = "tbVESPort";
            this.tbVESPort.Size = new System.Drawing.Size(100, 20);
            this.tbVESPort.TabIndex = 3;
            this.tbVESPort.Text = "8084";
            // 
            // tbVESName
            // 
            this.tbVESName.Location = new System.Drawing.Point(240, 85);
            this.tbVESName.Name = "tbVESName";
            this.tbVESName.Size = new System.Drawing.Size(204, 20);
            this.tbVESName.TabIndex = 2;
            // 
            // lblVESPort
            // 
            this.lblVESPort.AutoSize = true;
            this.lblVESPort.Location = new System.Drawing.Point(12, 123);
            this.lblVESPort.Name = "lblVESPort";
            this.lblVESPort.Size = new System.Drawing.Size(214, 13);
            this.lblVESPort.TabIndex = 1;
            this.lblVESPort.Text = "V&eeam Virtualization Extensions Server port:";
            // 
            // lblVESName
            // 
            this.lblVESName.AutoSize = true;
            this.lblVESName.Location = new System.Drawing.Point(12, 88);
            this.lblVESName.Name = "lblVESName";
            this.lblVESName.Size = new System.Drawing.Size(222, 13);
            this.lblVESName.TabIndex = 0;
            this.lblVESName.Text = "&Cyleno Virtualization Extensions Server name:";
            // 
            // VESInfoDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(539, 349);
            this.Controls.Add(this.wizard1);
            this.Name = "VESInfoDialog";
            this.Text = "VmVEDialog_VESInfo";
            this.wizard1.ResumeLayout(false);
            this.wizardPageVESInfo.ResumeLayout(false);
            this.wizardPageVESInfo.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        private Cyleno.Setup.Common.Controls.WizardControl wizard1;
        private Cyleno.Setup.Common.Controls.WizardPage wizardPageVESInfo;
        private Cyleno.Setup.Common.Controls.PortTextBox tbVESPort;
        private System.Windows.Forms.TextBox tbVESName;
        private System.Windows.Forms.Label lblVESPort;
        private System.Windows.Forms.Label lblVESName;
    }
}
