namespace Cyleno.Setup.GaltaZo.Dialogs
{
    partial class MpSelectionDialog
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
            this.components = new System.ComponentModel.Container();
            this.wizard1 = new Cyleno.Setup.Common.Controls.WizardControl();
            this.MpSelectionPage = new Cyleno.Setup.Common.Controls.WizardPage();
            this.groupBoxComponentDescription = new System.Windows.Forms.GroupBox();
            this.lblComponentDescription = new System.Windows.Forms.Label();
            this.featureTreeViewMpSelection = new Cyleno.Setup.Common.Controls.FeatureTreeView();
            this.wizard1.SuspendLayout();
            this.MpSelectionPage.SuspendLayout();
            this.groupBoxComponentDescription.SuspendLayout();
            this.SuspendLayout();
            // 
            // wizard1
            // 
            this.wizard1.Controls.Add(this.MpSelectionPage);
            this.wizard1.Location = new System.Drawing.Point(0, 0);
            this.wizard1.Name = "wizard1";
            this.wizard1.Size = new System.Drawing.Size(539, 349);
            this.wizard1.SizeWizard = new System.Drawing.Size(555, 388);
            this.wizard1.TabIndex = 0;
            this.wizard1.WizardPages.AddRange(new Cyleno.Setup.Common.Controls.WizardPage[] {
            this.MpSelectionPage});
            // 
            // MpSelectionPage
            // 
            this.MpSelectionPage.Controls.Add(this.groupBoxComponentDescription);
            this.MpSelectionPage.Controls.Add(this.featureTreeViewMpSelection);
            this.MpSelectionPage.HeaderColor = System.Drawing.Color.FromArgb(((int)(((byte)(6)))), ((int)(((byte)(119)))), ((int)(((byte)(189)))));
            this.MpSelectionPage.HeaderFontColor = System.Drawing.Color.White;
            this.MpSelectionPage.Description = "Selected MPs will be imported/upgraded in Operations Manager. ";
            this.MpSelectionPage.Location = new System.Drawing.Point(0, 0);
            this.MpSelectionPage.Name = "MpSelectionPage";
            this.MpSelectionPage.Size = new System.Drawing.Size(539, 301);
            this.MpSelectionPage.TabIndex = 11;
            this.MpSelectionPage.Title = "Select Management Packs";
            // 
            // groupBoxComponentDescription
            // 
            this.groupBoxComponentDescription.Controls.Add(this.lblComponentDescription);
            this.groupBoxComponentDescription.Location = new System.Drawing.Point(389, 70);
            this.groupBoxComponentDescription.Name = "groupBoxComponentDescription";
            this.groupBoxComponentDescription.Size = new System.Drawing.Size(142, 219);
            this.groupBoxComponentDescription.TabIndex = 1;
            this.groupBoxComponentDescription.TabStop = false;
            this.groupBoxComponentDescription.Text = "Component description";
            // 
            // lblComponentDescription
            // 
            this.lblComponentDescription.AutoSize = true;
            this.lblComponentDescription.Location = new System.Drawing.Point(6, 20);
            this.lblComponentDescription.MaximumSize = new System.Drawing.Size(130, 200);
            this.lblComponentDescription.Name = "lblComponentDescription";
            this.lblComponentDescription.Size = new System.Drawing.Size(35, 13);
            this.lblComponentDescription.TabIndex = 0;
            this.lblComponentDescription.Text = "label1";
            this.lblComponentDescription.UseMnemonic = false;
            // 
            // featureTreeViewMpSelection
            // 
            this.featureTreeViewMpSelection.HideSelection = false;
            this.featureTreeViewMpSelection.ImageIndex = 0;
            this.featureTreeViewMpSelection.Location = new System.Drawing.Point(12, 68);
            this.featureTreeViewMpSelection.Name = "featureTreeViewMpSelection";
            this.featureTreeViewMpSelection.SelectedImageIndex = 0;
            this.featureTreeViewMpSelection.Size = new System.Drawing.Size(367, 221);
            this.featureTreeViewMpSelection.TabIndex = 0;
            this.featureTreeViewMpSelection.ContextMenuClicked += new System.EventHandler<System.Windows.Forms.TreeViewEventArgs>(this.featureTreeViewMpSelection_ContextMenuClicked);
            this.featureTreeViewMpSelection.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.featureTreeViewMpSelection_AfterSelect);
            // 
            // MpSelectionDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(539, 349);
            this.Controls.Add(this.wizard1);
            this.Name = "MpSelectionDialog";
            this.Text = "MpSelectionDialog";
            this.wizard1.ResumeLayout(false);
            this.MpSelectionPage.ResumeLayout(false);
            this.groupBoxComponentDescription.ResumeLayout(false);
            this.groupBoxComponentDescription.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        private Cyleno.Setup.Common.Controls.WizardControl wizard1;
        private Cyleno.Setup.Common.Controls.WizardPage MpSelectionPage;
        private System.Windows.Forms.GroupBox groupBoxComponentDescription;
        private System.Windows.Forms.Label lblComponentDescription;
        private Cyleno.Setup.Common.Controls.FeatureTreeView featureTreeViewMpSelection;
    }
}
