namespace Cyleno.Setup.GaltaZo.Dialogs
{
    partial class VICCredDialog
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
            this.wizardPageVICCred = new Cyleno.Setup.Common.Controls.WizardPage();
            this.cmbVicUserName = new System.Windows.Forms.ComboBox();
            this.btnVicBrowseUser = new System.Windows.Forms.Button();
            this.tbVicUserPassword = new System.Windows.Forms.TextBox();
            this.lblVicPassword = new System.Windows.Forms.Label();
            this.lblVicUserName = new System.Windows.Forms.Label();
            this.lblVICCredHeader = new System.Windows.Forms.Label();
            this.wizard1.SuspendLayout();
            this.wizardPageVICCred.SuspendLayout();
            this.SuspendLayout();
            // 
            // wizard1
            // 
            this.wizard1.Controls.Add(this.wizardPageVICCred);
            this.wizard1.Location = new System.Drawing.Point(0, 0);
            this.wizard1.Name = "wizard1";
            this.wizard1.Size = new System.Drawing.Size(539, 349);
            this.wizard1.SizeWizard = new System.Drawing.Size(555, 388);
            this.wizard1.TabIndex = 0;
            this.wizard1.WizardPages.AddRange(new Cyleno.Setup.Common.Controls.WizardPage[] {
            this.wizardPageVICCred});
            // 
            // wizardPageVICCred
            // 
            this.wizardPageVICCred.Controls.Add(this.cmbVicUserName);
            this.wizardPageVICCred.Controls.Add(this.btnVicBrowseUser);
            this.wizardPageVICCred.Controls.Add(this.tbVicUserPassword);
            this.wizardPageVICCred.Controls.Add(this.lblVicPassword);
            this.wizardPageVICCred.Controls.Add(this.lblVicUserName);
            this.wizardPageVICCred.Controls.Add(this.lblVICCredHeader);
            this.wizardPageVICCred.HeaderColor = System.Drawing.Color.FromArgb(6, 119, 189);
            this.wizardPageVICCred.HeaderFontColor = System.Drawing.Color.White;
            this.wizardPageVICCred.Description = "Specify Cyleno VMware Collector service settings.";
            this.wizardPageVICCred.Location = new System.Drawing.Point(0, 0);
            this.wizardPageVICCred.Name = "wizardPageVICCred";
            this.wizardPageVICCred.Size = new System.Drawing.Size(539, 301);
            this.wizardPageVICCred.TabIndex = 11;
            this.wizardPageVICCred.Title = "Cyleno VMware Collector Service Credentials";
            // 
            // cmbVicUserName
            // 
            this.cmbVicUserName.FormattingEnabled = true;
            this.cmbVicUserName.Location = new System.Drawing.Point(79, 120);
            this.cmbVicUserName.Name = "cmbVicUserName";
            this.cmbVicUserName.Size = new System.Drawing.Size(273, 21);
            this.cmbVicUserName.TabIndex = 2;
            this.cmbVicUserName.SelectedIndexChanged += new System.EventHandler(this.cmbVicUserName_SelectedIndexChanged);
            // 
            // btnVicBrowseUser
            // 
            this.btnVicBrowseUser.Location = new System.Drawing.Point(358, 119);
            this.btnVicBrowseUser.Name = "btnVicBrowseUser";
            this.btnVicBrowseUser.Size = new System.Drawing.Size(75, 23);
            this.btnVicBrowseUser.TabIndex = 3;
            this.btnVicBrowseUser.Text = "B&rowse...";
            this.btnVicBrowseUser.UseVisualStyleBackColor = true;
            this.btnVicBrowseUser.Click += new System.EventHandler(this.btnVicBrowseUser_Click);
            // 
            // tbVicUserPassword
            // 
            this.tbVicUserPassword.Location = new System.Drawing.Point(79, 153);
            this.tbVicUserPassword.Name = "tbVicUserPassword";
            this.tbVicUserPassword.Size = new System.Drawing.Size(273, 20);
            this.tbVicUserPassword.TabIndex = 5;
            this.tbVicUserPassword.UseSystemPasswordChar = true;
            // 
            // lblVicPassword
            // 
            this.lblVicPassword.AutoSize = true;
            this.lblVicPassword.Location = new System.Drawing.Point(12, 156);
            this.lblVicPassword.Name = "lblVicPassword";
            this.lblVicPassword.Size = new System.Drawing.Size(56, 13);
            this.lblVicPassword.TabIndex = 4;
            this.lblVicPassword.Text = "&Password:";
            // 
            // lblVicUserName
            // 
            this.lblVicUserName.AutoSize = true;
            this.lblVicUserName.Location = new System.Drawing.Point(12, 123);
            this.lblVicUserName.Name = "lblVicUserName";
            this.lblVicUserName.Size = new System.Drawing.Size(61, 13);
            this.lblVicUserName.TabIndex = 1;
            this.lblVicUserName.Text = "&User name:";
            // 
            // lblVICCredHeader
            // 
            this.lblVICCredHeader.Location = new System.Drawing.Point(12, 78);
            this.lblVICCredHeader.Name = "lblVICCredHeader";
            this.lblVICCredHeader.Size = new System.Drawing.Size(501, 28);
            this.lblVICCredHeader.TabIndex = 0;
            this.lblVICCredHeader.Text = "Enter username in the DOMAIN\\USERNAME format. \"Logon as service\" right will be granted to the specified account automatically.";
            // 
            // VICCredDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(539, 349);
            this.Controls.Add(this.wizard1);
            this.Name = "VICCredDialog";
            this.Text = "VmVEDialog_VICCred";
            this.wizard1.ResumeLayout(false);
            this.wizardPageVICCred.ResumeLayout(false);
            this.wizardPageVICCred.PerformLayout();
            this.ResumeLayout(false);
        }

        #endregion

        private Cyleno.Setup.Common.Controls.WizardControl wizard1;
        private Cyleno.Setup.Common.Controls.WizardPage wizardPageVICCred;
        private System.Windows.Forms.ComboBox cmbVicUserName;
        private System.Windows.Forms.Button btnVicBrowseUser;
        private System.Windows.Forms.TextBox tbVicUserPassword;
        private System.Windows.Forms.Label lblVicPassword;
        private System.Windows.Forms.Label lblVicUserName;
        private System.Windows.Forms.Label lblVICCredHeader;
    }
}
