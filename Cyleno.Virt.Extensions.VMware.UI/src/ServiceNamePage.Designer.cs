namespace Cyleno.Virt.Extensions.VMware.UI
{
    partial class ServiceNamePage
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

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.textBox = new System.Windows.Forms.TextBox();
            this.specifyLabel = new System.Windows.Forms.Label();
            this.nameLabel = new System.Windows.Forms.Label();
            this.descriptionLabel = new System.Windows.Forms.Label();
            this.pageSectionLabel = new Microsoft.EnterpriseManagement.Mom.Internal.UI.Controls.PageSectionLabel();
            this.description = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // textBox
            // 
            this.textBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.textBox.Location = new System.Drawing.Point(6, 77);
            this.textBox.Name = "textBox";
            this.textBox.Size = new System.Drawing.Size(431, 20);
            this.textBox.TabIndex = 0;
            this.textBox.TextChanged += new System.EventHandler(this.textBox_TextChanged);
            // 
            // specifyLabel
            // 
            this.specifyLabel.AutoSize = true;
            this.specifyLabel.Location = new System.Drawing.Point(3, 37);
            this.specifyLabel.Name = "specifyLabel";
            this.specifyLabel.Size = new System.Drawing.Size(403, 13);
            this.specifyLabel.TabIndex = 1;
            this.specifyLabel.Text = "Enter the name of the service you want to monitor or choose from a service browse" +
    "r.";
            // 
            // nameLabel
            // 
            this.nameLabel.AutoSize = true;
            this.nameLabel.Location = new System.Drawing.Point(3, 61);
            this.nameLabel.Name = "nameLabel";
            this.nameLabel.Size = new System.Drawing.Size(75, 13);
            this.nameLabel.TabIndex = 2;
            this.nameLabel.Text = "Service name:";
            // 
            // descriptionLabel
            // 
            this.descriptionLabel.AutoSize = true;
            this.descriptionLabel.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold);
            this.descriptionLabel.Location = new System.Drawing.Point(3, 118);
            this.descriptionLabel.Name = "descriptionLabel";
            this.descriptionLabel.Size = new System.Drawing.Size(69, 13);
            this.descriptionLabel.TabIndex = 4;
            this.descriptionLabel.Text = "Important:";
            // 
            // pageSectionLabel
            // 
            this.pageSectionLabel.AutoSize = true;
            this.pageSectionLabel.BackColor = System.Drawing.Color.Transparent;
            this.pageSectionLabel.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold);
            this.pageSectionLabel.Location = new System.Drawing.Point(3, 9);
            this.pageSectionLabel.MinimumSize = new System.Drawing.Size(244, 0);
            this.pageSectionLabel.Name = "pageSectionLabel";
            this.pageSectionLabel.Size = new System.Drawing.Size(244, 18);
            this.pageSectionLabel.TabIndex = 3;
            this.pageSectionLabel.Text = "label1";
            this.pageSectionLabel.UseCompatibleTextRendering = true;
            // 
            // description
            // 
            this.description.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.description.Location = new System.Drawing.Point(3, 131);
            this.description.Name = "description";
            this.description.Size = new System.Drawing.Size(434, 56);
            this.description.TabIndex = 5;
            this.description.Text = "Please specify a system name of the service. To get a list of installed services" +
    " with their correct system names use \"Show ESXi Host Services state\" task for a V" +
    "Mware vSphere Host object.";
            // 
            // ServiceNamePage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.description);
            this.Controls.Add(this.textBox);
            this.Controls.Add(this.pageSectionLabel);
            this.Controls.Add(this.nameLabel);
            this.Controls.Add(this.specifyLabel);
            this.Controls.Add(this.descriptionLabel);
            this.Margin = new System.Windows.Forms.Padding(3, 0, 3, 0);
            this.Name = "ServiceNamePage";
            this.Size = new System.Drawing.Size(447, 440);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.TextBox textBox;
        private System.Windows.Forms.Label specifyLabel;
        private System.Windows.Forms.Label nameLabel;
        private System.Windows.Forms.Label descriptionLabel;
        private Microsoft.EnterpriseManagement.Mom.Internal.UI.Controls.PageSectionLabel pageSectionLabel;
        private System.Windows.Forms.Label description;
    }
} 
