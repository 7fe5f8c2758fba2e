namespace Cyleno.Setup.CollectorSetup.Dialogs
{
   partial class CredDialog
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
            this.wizardPageCredential = new Cyleno.Setup.Common.Controls.WizardPage();
            this.btnBrowse = new System.Windows.Forms.Button();
            this.tbPassword = new System.Windows.Forms.TextBox();
            this.cmbUsername = new System.Windows.Forms.ComboBox();
            this.lblPassword = new System.Windows.Forms.Label();
            this.lblUserName = new System.Windows.Forms.Label();
            this.lblCredDescription = new System.Windows.Forms.Label();
            this.wizard1.SuspendLayout();
            this.wizardPageCredential.SuspendLayout();
            this.SuspendLayout();
            // 
            // wizard1
            // 
            this.wizard1.Controls.Add(this.wizardPageCredential);
            this.wizard1.Location = new System.Drawing.Point(0, 0);
            this.wizard1.Name = "wizard1";
            this.wizard1.Size = new System.Drawing.Size(539, 349);
            this.wizard1.SizeWizard = new System.Drawing.Size(555, 388);
            this.wizard1.TabIndex = 0;
            this.wizard1.WizardPages.AddRange(new Cyleno.Setup.Common.Controls.WizardPage[] {
            this.wizardPageCredential});
            // 
            // wizardPageCredential
            // 
            this.wizardPageCredential.Controls.Add(this.btnBrowse);
            this.wizardPageCredential.Controls.Add(this.tbPassword);
            this.wizardPageCredential.Controls.Add(this.cmbUsername);
            this.wizardPageCredential.Controls.Add(this.lblPassword);
            this.wizardPageCredential.Controls.Add(this.lblUserName);
            this.wizardPageCredential.Controls.Add(this.lblCredDescription);
            this.wizardPageCredential.HeaderColor = System.Drawing.Color.FromArgb(((int)(((byte)(6)))), ((int)(((byte)(119)))), ((int)(((byte)(189)))));
            this.wizardPageCredential.HeaderFontColor = System.Drawing.Color.White;
            this.wizardPageCredential.Description = "Specify Cyleno VMware Collector service settings.";
            this.wizardPageCredential.Location = new System.Drawing.Point(0, 0);
            this.wizardPageCredential.Name = "wizardPageCredential";
            this.wizardPageCredential.Size = new System.Drawing.Size(539, 301);
            this.wizardPageCredential.TabIndex = 11;
            this.wizardPageCredential.Title = "Cyleno VMware Collector Service Credentials";
            // 
            // btnBrowse
            // 
            this.btnBrowse.Location = new System.Drawing.Point(326, 114);
            this.btnBrowse.Name = "btnBrowse";
            this.btnBrowse.Size = new System.Drawing.Size(75, 23);
            this.btnBrowse.TabIndex = 3;
            this.btnBrowse.Text = "B&rowse...";
            this.btnBrowse.UseVisualStyleBackColor = true;
            this.btnBrowse.Click += new System.EventHandler(this.btnBrowse_Click);
            // 
            // tbPassword
            // 
            this.tbPassword.Location = new System.Drawing.Point(79, 151);
            this.tbPassword.Name = "tbPassword";
            this.tbPassword.Size = new System.Drawing.Size(241, 20);
            this.tbPassword.TabIndex = 5;
            this.tbPassword.UseSystemPasswordChar = true;
            // 
            // cmbUsername
            // 
            this.cmbUsername.FormattingEnabled = true;
            this.cmbUsername.Location = new System.Drawing.Point(79, 115);
            this.cmbUsername.Name = "cmbUsername";
            this.cmbUsername.Size = new System.Drawing.Size(241, 21);
            this.cmbUsername.TabIndex = 2;
            this.cmbUsername.SelectedIndexChanged += new System.EventHandler(this.cmbUsername_SelectedIndexChanged);
            // 
            // lblPassword
            // 
            this.lblPassword.AutoSize = true;
            this.lblPassword.Location = new System.Drawing.Point(12, 154);
            this.lblPassword.Name = "lblPassword";
            this.lblPassword.Size = new System.Drawing.Size(56, 13);
            this.lblPassword.TabIndex = 4;
            this.lblPassword.Text = "&Password:";
            // 
            // lblUserName
            // 
            this.lblUserName.AutoSize = true;
            this.lblUserName.Location = new System.Drawing.Point(12, 118);
            this.lblUserName.Name = "lblUserName";
            this.lblUserName.Size = new System.Drawing.Size(61, 13);
            this.lblUserName.TabIndex = 1;
            this.lblUserName.Text = "&User name:";
            // 
            // lblCredDescription
            // 
            this.lblCredDescription.Location = new System.Drawing.Point(12, 78);
            this.lblCredDescription.Name = "lblCredDescription";
            this.lblCredDescription.Size = new System.Drawing.Size(488, 40);
            this.lblCredDescription.TabIndex = 0;
            this.lblCredDescription.Text = "Enter username in the DOMAIN\\USERNAME format. \"Logon as service\" right will be granted to the specified account automatically.";
            // 
            // CredDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(539, 349);
            this.Controls.Add(this.wizard1);
            this.Name = "CredDialog";
            this.Text = "CredDialog";
            this.wizard1.ResumeLayout(false);
            this.wizardPageCredential.ResumeLayout(false);
            this.wizardPageCredential.PerformLayout();
            this.ResumeLayout(false);

        }
        #endregion

        private Common.Controls.WizardControl wizard1;
        private Common.Controls.WizardPage wizardPageCredential;
        private System.Windows.Forms.TextBox tbPassword;
        private System.Windows.Forms.ComboBox cmbUsername;
        private System.Windows.Forms.Label lblPassword;
        private System.Windows.Forms.Label lblUserName;
        private System.Windows.Forms.Label lblCredDescription;
        private System.Windows.Forms.Button btnBrowse;

    }
}
