namespace Cyleno.Setup.GaltaZo.Dialogs
{
    partial class LicPathDialog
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
            this.wizardPageLic = new Cyleno.Setup.Common.Controls.WizardPage();
            this.lblLicAlreadyInstalled = new System.Windows.Forms.Label();
            this.btnLicBrowse = new System.Windows.Forms.Button();
            this.tbLicFilePath = new System.Windows.Forms.TextBox();
            this.lblLicFilePath = new System.Windows.Forms.Label();
            this.wizard1.SuspendLayout();
            this.wizardPageLic.SuspendLayout();
            this.SuspendLayout();
            // 
            // wizard1
            // 
            this.wizard1.Controls.Add(this.wizardPageLic);
            this.wizard1.Location = new System.Drawing.Point(0, 0);
            this.wizard1.Name = "wizard1";
            this.wizard1.Size = new System.Drawing.Size(539, 349);
            this.wizard1.SizeWizard = new System.Drawing.Size(555, 388);
            this.wizard1.TabIndex = 0;
            this.wizard1.WizardPages.AddRange(new Cyleno.Setup.Common.Controls.WizardPage[] {
            this.wizardPageLic});
            // 
            // wizardPageLic
            // 
            this.wizardPageLic.Controls.Add(this.lblLicAlreadyInstalled);
            this.wizardPageLic.Controls.Add(this.btnLicBrowse);
            this.wizardPageLic.Controls.Add(this.tbLicFilePath);
            this.wizardPageLic.Controls.Add(this.lblLicFilePath);
            this.wizardPageLic.HeaderColor = System.Drawing.Color.FromArgb(((int)(((byte)(6)))), ((int)(((byte)(119)))), ((int)(((byte)(189)))));
            this.wizardPageLic.HeaderFontColor = System.Drawing.Color.White;
            this.wizardPageLic.Description = "Provide license file to install Cyleno Management Pack";
            this.wizardPageLic.Location = new System.Drawing.Point(0, 0);
            this.wizardPageLic.Name = "wizardPageLic";
            this.wizardPageLic.Size = new System.Drawing.Size(539, 301);
            this.wizardPageLic.TabIndex = 11;
            this.wizardPageLic.Title = "Provide License";
            // 
            // lblLicAlreadyInstalled
            // 
            this.lblLicAlreadyInstalled.AutoSize = true;
            this.lblLicAlreadyInstalled.Location = new System.Drawing.Point(22, 147);
            this.lblLicAlreadyInstalled.Name = "lblLicAlreadyInstalled";
            this.lblLicAlreadyInstalled.Size = new System.Drawing.Size(243, 13);
            this.lblLicAlreadyInstalled.TabIndex = 3;
            this.lblLicAlreadyInstalled.Text = "A valid license is already installed on this machine.";
            // 
            // btnLicBrowse
            // 
            this.btnLicBrowse.Location = new System.Drawing.Point(422, 110);
            this.btnLicBrowse.Name = "btnLicBrowse";
            this.btnLicBrowse.Size = new System.Drawing.Size(75, 23);
            this.btnLicBrowse.TabIndex = 2;
            this.btnLicBrowse.Text = "B&rowse...";
            this.btnLicBrowse.UseVisualStyleBackColor = true;
            this.btnLicBrowse.Click += new System.EventHandler(this.btnLicBrowse_Click);
            // 
            // tbLicFilePath
            // 
            this.tbLicFilePath.Enabled = false;
            this.tbLicFilePath.Location = new System.Drawing.Point(25, 111);
            this.tbLicFilePath.Name = "tbLicFilePath";
            this.tbLicFilePath.Size = new System.Drawing.Size(391, 20);
            this.tbLicFilePath.TabIndex = 1;
            // 
            // lblLicFilePath
            // 
            this.lblLicFilePath.AutoSize = true;
            this.lblLicFilePath.Location = new System.Drawing.Point(22, 95);
            this.lblLicFilePath.Name = "lblLicFilePath";
            this.lblLicFilePath.Size = new System.Drawing.Size(207, 13);
            this.lblLicFilePath.TabIndex = 0;
            this.lblLicFilePath.Text = "License file for Cyleno Management Pack:";
            // 
            // LicPathDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(539, 349);
            this.Controls.Add(this.wizard1);
            this.Name = "LicPathDialog";
            this.Text = "VmVEDialog_LicPath";
            this.wizard1.ResumeLayout(false);
            this.wizardPageLic.ResumeLayout(false);
            this.wizardPageLic.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        private Cyleno.Setup.Common.Controls.WizardControl wizard1;
        private Cyleno.Setup.Common.Controls.WizardPage wizardPageLic;
        private System.Windows.Forms.Label lblLicAlreadyInstalled;
        private System.Windows.Forms.Button btnLicBrowse;
        private System.Windows.Forms.TextBox tbLicFilePath;
        private System.Windows.Forms.Label lblLicFilePath;
    }
}
