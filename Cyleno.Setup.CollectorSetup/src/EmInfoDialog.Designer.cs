namespace Cyleno.Setup.CollectorSetup.Dialogs
{
    partial class EmInfoDialog
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.wizard1 = new Cyleno.Setup.Common.Controls.WizardControl();
            this.wizardPageEmInfo = new Cyleno.Setup.Common.Controls.WizardPage();
            this.tbEMPort = new Cyleno.Setup.Common.Controls.PortTextBox();
            this.tbEMName = new System.Windows.Forms.TextBox();
            this.lblEmServerPort = new System.Windows.Forms.Label();
            this.lblEmServerName = new System.Windows.Forms.Label();
            this.wizard1.SuspendLayout();
            this.wizardPageEmInfo.SuspendLayout();
            this.SuspendLayout();
            // 
            // wizard1
            // 
            this.wizard1.Controls.Add(this.wizardPageEmInfo);
            this.wizard1.Location = new System.Drawing.Point(0, 0);
            this.wizard1.Name = "wizard1";
            this.wizard1.Size = new System.Drawing.Size(539, 349);
            this.wizard1.SizeWizard = new System.Drawing.Size(555, 388);
            this.wizard1.TabIndex = 0;
            this.wizard1.WizardPages.AddRange(new Cyleno.Setup.Common.Controls.WizardPage[] {
            this.wizardPageEmInfo});
            // 
            // wizardPageEmInfo
            // 
            this.wizardPageEmInfo.Controls.Add(this.tbEMPort);
            this.wizardPageEmInfo.Controls.Add(this.tbEMName);
            this.wizardPageEmInfo.Controls.Add(this.lblEmServerPort);
            this.wizardPageEmInfo.Controls.Add(this.lblEmServerName);
            this.wizardPageEmInfo.HeaderColor = System.Drawing.Color.FromArgb(((int)(((byte)(6)))), ((int)(((byte)(119)))), ((int)(((byte)(189)))));
            this.wizardPageEmInfo.HeaderFontColor = System.Drawing.Color.White;
            this.wizardPageEmInfo.Description = "Please provide name of Cyleno Virtualization Extensions server and port number for communications.";
            this.wizardPageEmInfo.Location = new System.Drawing.Point(0, 0);
            this.wizardPageEmInfo.Name = "wizardPageEmInfo";
            this.wizardPageEmInfo.Size = new System.Drawing.Size(539, 301);
            this.wizardPageEmInfo.TabIndex = 11;
            this.wizardPageEmInfo.Title = "Cyleno Virtualization Extensions Information";
            // 
            // tbEMPort
            // 
            this.tbEMPort.Description = null;
            this.tbEMPort.Location = new System.Drawing.Point(240, 106);
            this.tbEMPort.Name = "tbEMPort";
            this.tbEMPort.Size = new System.Drawing.Size(100, 20);
            this.tbEMPort.TabIndex = 3;
            this.tbEMPort.Text = "8084";
            // 
            // tbEMName
            // 
            this.tbEMName.Location = new System.Drawing.Point(240, 74);
            this.tbEMName.Name = "tbEMName";
            this.tbEMName.Size = new System.Drawing.Size(157, 20);
            this.tbEMName.TabIndex = 1;
            // 
            // lblEmServerPort
            // 
            this.lblEmServerPort.AutoSize = true;
            this.lblEmServerPort.Location = new System.Drawing.Point(12, 109);
            this.lblEmServerPort.Name = "lblEmServerPort";
            this.lblEmServerPort.Size = new System.Drawing.Size(214, 13);
            this.lblEmServerPort.TabIndex = 2;
            this.lblEmServerPort.Text = "V&eeam Virtualization Extensions Server port:";
            // 
            // lblEmServerName
            // 
            this.lblEmServerName.AutoSize = true;
            this.lblEmServerName.Location = new System.Drawing.Point(12, 77);
            this.lblEmServerName.Name = "lblEmServerName";
            this.lblEmServerName.Size = new System.Drawing.Size(222, 13);
            this.lblEmServerName.TabIndex = 0;
            this.lblEmServerName.Text = "&Cyleno Virtualization Extensions Server name:";
            // 
            // EmInfoDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(539, 349);
            this.Controls.Add(this.wizard1);
            this.Name = "EmInfoDialog";
            this.Text = "EmInfoDialog";
            this.wizard1.ResumeLayout(false);
            this.wizardPageEmInfo.ResumeLayout(false);
            this.wizardPageEmInfo.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        private Common.Controls.WizardControl wizard1;
        private Common.Controls.WizardPage wizardPageEmInfo;
        private System.Windows.Forms.Label lblEmServerName;
        private System.Windows.Forms.Label lblEmServerPort;
        private Common.Controls.PortTextBox tbEMPort;
        private System.Windows.Forms.TextBox tbEMName;
    }
}
