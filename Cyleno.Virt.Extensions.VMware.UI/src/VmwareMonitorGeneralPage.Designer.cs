namespace Cyleno.Virt.Extensions.VMware.UI
{
    partial class VmwareMonitorGeneralPage
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        public VmwareMonitorGeneralPage()
        {
            InitializeComponent();

        }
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
            this.VmwareClassCombo = new System.Windows.Forms.ComboBox();
            this.panel2 = new System.Windows.Forms.Panel();
            this.SuspendLayout();
            // 
            // VmwareClassCombo
            // 
            this.VmwareClassCombo.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.VmwareClassCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.VmwareClassCombo.FormattingEnabled = true;
            this.VmwareClassCombo.Location = new System.Drawing.Point(6, 270);
            this.VmwareClassCombo.Margin = new System.Windows.Forms.Padding(3, 3, 3, 6);
            this.VmwareClassCombo.Name = "VmwareClassCombo";
            this.VmwareClassCombo.Size = new System.Drawing.Size(431, 21);
            this.VmwareClassCombo.TabIndex = 17;
            this.VmwareClassCombo.SelectedValueChanged += new System.EventHandler(this.VmwareClassCombo_SelectedValueChanged);
            // 
            // panel2
            // 
            this.panel2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.panel2.Location = new System.Drawing.Point(343, 257);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(104, 43);
            this.panel2.TabIndex = 18;
            // 
            // VmwareMonitorGeneralPage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.VmwareClassCombo);
            this.Controls.Add(this.panel2);
            this.Name = "VmwareMonitorGeneralPage";
            this.Controls.SetChildIndex(this.panel2, 0);
            this.Controls.SetChildIndex(this.VmwareClassCombo, 0);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
        private System.Windows.Forms.ComboBox VmwareClassCombo;
        private System.Windows.Forms.Panel panel2;
        private bool _comboselected = false;
    }
} 
