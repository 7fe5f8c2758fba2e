namespace Cyleno.Setup.GaltaZo.Dialogs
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
            this.wizardPageCred = new Cyleno.Setup.Common.Controls.WizardPage();
            this.btServiceAccBrowse = new System.Windows.Forms.Button();
            this.tbServicePassword = new System.Windows.Forms.TextBox();
            this.cmbServiceUsername = new System.Windows.Forms.ComboBox();
            this.cbUseSameAccount = new System.Windows.Forms.CheckBox();
            this.lblServicePassword = new System.Windows.Forms.Label();
            this.lblServiceUserName = new System.Windows.Forms.Label();
            this.lblVESCredHeader = new System.Windows.Forms.Label();
            this.wizard1.SuspendLayout();
            this.wizardPageCred.SuspendLayout();
            this.SuspendLayout();
            // 
            // wizard1
            // 
            this.wizard1.Controls.Add(this.wizardPageCred);
            this.wizard1.Location = new System.Drawing.Point(0, 0);
            this.wizard1.Name = "wizard1";
            this.wizard1.Size = new System.Drawing.Size(539, 349);
            this.wizard1.SizeWizard = new System.Drawing.Size(555, 388);
            this.wizard1.TabIndex = 0;
            this.wizard1.WizardPages.AddRange(new Cyleno.Setup.Common.Controls.WizardPage[] {
            this.wizardPageCred});
            // 
            // wizardPageCred
            // 
            this.wizardPageCred.Controls.Add(this.btServiceAccBrowse);
            this.wizardPageCred.Controls.Add(this.tbServicePassword);
            this.wizardPageCred.Controls.Add(this.cmbServiceUsername);
            this.wizardPageCred.Controls.Add(this.cbUseSameAccount);
            this.wizardPageCred.Controls.Add(this.lblServicePassword);
            this.wizardPageCred.Controls.Add(this.lblServiceUserName);
            this.wizardPageCred.Controls.Add(this.lblVESCredHeader);
            this.wizardPageCred.HeaderColor = System.Drawing.Color.FromArgb(((int)(((byte)(6)))), ((int)(((byte)(119)))), ((int)(((byte)(189)))));
            this.wizardPageCred.HeaderFontColor = System.Drawing.Color.White;
            this.wizardPageCred.Description = "Specify Cyleno Virtualization Extensions service settings.";
            this.wizardPageCred.Location = new System.Drawing.Point(0, 0);
            this.wizardPageCred.Name = "wizardPageCred";
            this.wizardPageCred.Size = new System.Drawing.Size(539, 301);
            this.wizardPageCred.TabIndex = 11;
            this.wizardPageCred.Title = "Cyleno Virtualization Extensions Service Credentials";
            // 
            // btServiceAccBrowse
            // 
            this.btServiceAccBrowse.Location = new System.Drawing.Point(342, 122);
            this.btServiceAccBrowse.Name = "btServiceAccBrowse";
            this.btServiceAccBrowse.Size = new System.Drawing.Size(75, 23);
            this.btServiceAccBrowse.TabIndex = 3;
            this.btServiceAccBrowse.Text = "B&rowse...";
            this.btServiceAccBrowse.UseVisualStyleBackColor = true;
            this.btServiceAccBrowse.Click += new System.EventHandler(this.btServiceAccBrowse_Click);
            // 
            // tbServicePassword
            // 
            this.tbServicePassword.Location = new System.Drawing.Point(73, 157);
            this.tbServicePassword.Name = "tbServicePassword";
            this.tbServicePassword.Size = new System.Drawing.Size(263, 20);
            this.tbServicePassword.TabIndex = 5;
            this.tbServicePassword.UseSystemPasswordChar = true;
            // 
            // cmbServiceUsername
            // 
            this.cmbServiceUsername.FormattingEnabled = true;
            this.cmbServiceUsername.Location = new System.Drawing.Point(73, 123);
            this.cmbServiceUsername.Name = "cmbServiceUsername";
            this.cmbServiceUsername.Size = new System.Drawing.Size(263, 21);
            this.cmbServiceUsername.TabIndex = 2;
            this.cmbServiceUsername.SelectedIndexChanged += new System.EventHandler(this.cmbServiceUsername_SelectedIndexChanged);
            // 
            // cbUseSameAccount
            // 
            this.cbUseSameAccount.AutoSize = true;
            this.cbUseSameAccount.Location = new System.Drawing.Point(15, 195);
            this.cbUseSameAccount.Name = "cbUseSameAccount";
            this.cbUseSameAccount.Size = new System.Drawing.Size(307, 17);
            this.cbUseSameAccount.TabIndex = 6;
            this.cbUseSameAccount.Text = "U&se the same account for Cyleno VMware Collector service";
            this.cbUseSameAccount.UseVisualStyleBackColor = true;
            // 
            // lblServicePassword
            // 
            this.lblServicePassword.AutoSize = true;
            this.lblServicePassword.Location = new System.Drawing.Point(12, 160);
            this.lblServicePassword.Name = "lblServicePassword";
            this.lblServicePassword.Size = new System.Drawing.Size(56, 13);
            this.lblServicePassword.TabIndex = 4;
            this.lblServicePassword.Text = "&Password:";
            // 
            // lblServiceUserName
            // 
            this.lblServiceUserName.AutoSize = true;
            this.lblServiceUserName.Location = new System.Drawing.Point(12, 126);
            this.lblServiceUserName.Name = "lblServiceUserName";
            this.lblServiceUserName.Size = new System.Drawing.Size(61, 13);
            this.lblServiceUserName.TabIndex = 1;
            this.lblServiceUserName.Text = "&User name:";
            // 
            // lblVESCredHeader
            // 
            this.lblVESCredHeader.Location = new System.Drawing.Point(12, 78);
            this.lblVESCredHeader.Name = "lblVESCredHeader";
            this.lblVESCredHeader.Size = new System.Drawing.Size(489, 32);
            this.lblVESCredHeader.TabIndex = 0;
            this.lblVESCredHeader.Text = "Enter username in the DOMAIN\\USERNAME format. \"Logon as service\" right will be gr" +
                "anted to the specified account automatically.";
            // 
            // CredDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(539, 349);
            this.Controls.Add(this.wizard1);
            this.Name = "CredDialog";
            this.Text = "VmVEDialog_Cred";
            this.wizard1.ResumeLayout(false);
            this.wizardPageCred.ResumeLayout(false);
            this.wizardPageCred.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        private Cyleno.Setup.Common.Controls.WizardControl wizard1;
        private Cyleno.Setup.Common.Controls.WizardPage wizardPageCred;
        private System.Windows.Forms.Button btServiceAccBrowse;
        private System.Windows.Forms.TextBox tbServicePassword;
        private System.Windows.Forms.ComboBox cmbServiceUsername;
        private System.Windows.Forms.CheckBox cbUseSameAccount;
        private System.Windows.Forms.Label lblServicePassword;
        private System.Windows.Forms.Label lblServiceUserName;
        private System.Windows.Forms.Label lblVESCredHeader;
    }
}
