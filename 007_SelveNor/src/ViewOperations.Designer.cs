namespace SelveNor
{
    partial class ViewOperations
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

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ViewOperations));
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.timer2 = new System.Windows.Forms.Timer(this.components);
            this.pnlTopContainer = new System.Windows.Forms.Panel();
            this.pnlTop = new System.Windows.Forms.FlowLayoutPanel();
            this.cmdConfigure = new ButtonWithIcon();
            this.cmdFileLink = new ButtonWithIcon();
            this.cmdSecureAttach = new ButtonWithIcon();
            this.cmdSecureAttachFolder = new ButtonWithIcon();
            this.cmdResendFiles = new ButtonWithIcon();
            this.chkZip = new System.Windows.Forms.CheckBox();
            this.pnlContent = new System.Windows.Forms.Panel();
            this.fileSelector = new FileSelector();
            this.bgUpdateWorker = new System.ComponentModel.BackgroundWorker();
            this.pnlTopContainer.SuspendLayout();
            this.pnlTop.SuspendLayout();
            this.SuspendLayout();
            // 
            // timer1
            // 
            this.timer1.Enabled = true;
            this.timer1.Interval = 250;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // timer2
            // 
            this.timer2.Interval = 200;
            this.timer2.Tick += new System.EventHandler(this.timer2_Tick);
            // 
            // pnlTopContainer
            // 
            resources.ApplyResources(this.pnlTopContainer, "pnlTopContainer");
            this.pnlTopContainer.Controls.Add(this.pnlTop);
            this.pnlTopContainer.Name = "pnlTopContainer";
            // 
            // pnlTop
            // 
            resources.ApplyResources(this.pnlTop, "pnlTop");
            this.pnlTop.Controls.Add(this.cmdConfigure);
            this.pnlTop.Controls.Add(this.cmdFileLink);
            this.pnlTop.Controls.Add(this.cmdSecureAttach);
            this.pnlTop.Controls.Add(this.cmdSecureAttachFolder);
            this.pnlTop.Controls.Add(this.cmdResendFiles);
            this.pnlTop.Controls.Add(this.chkZip);
            this.pnlTop.Name = "pnlTop";
            // 
            // cmdConfigure
            // 
            resources.ApplyResources(this.cmdConfigure, "cmdConfigure");
            this.cmdConfigure.Name = "cmdConfigure";
            this.cmdConfigure.UseVisualStyleBackColor = true;
            this.cmdConfigure.Click += new System.EventHandler(this.cmdConfigure_Click);
            this.cmdConfigure.Paint += new System.Windows.Forms.PaintEventHandler(this.cmdConfigure_Paint);
            // 
            // cmdFileLink
            // 
            resources.ApplyResources(this.cmdFileLink, "cmdFileLink");
            this.cmdFileLink.Name = "cmdFileLink";
            this.cmdFileLink.UseVisualStyleBackColor = true;
            this.cmdFileLink.Click += new System.EventHandler(this.cmdFileLink_Click);
            // 
            // cmdSecureAttach
            // 
            resources.ApplyResources(this.cmdSecureAttach, "cmdSecureAttach");
            this.cmdSecureAttach.Name = "cmdSecureAttach";
            this.cmdSecureAttach.UseVisualStyleBackColor = true;
            this.cmdSecureAttach.Click += new System.EventHandler(this.cmdSecureAttach_Click);
            // 
            // cmdSecureAttachFolder
            // 
            resources.ApplyResources(this.cmdSecureAttachFolder, "cmdSecureAttachFolder");
            this.cmdSecureAttachFolder.Name = "cmdSecureAttachFolder";
            this.cmdSecureAttachFolder.UseVisualStyleBackColor = true;
            this.cmdSecureAttachFolder.Click += new System.EventHandler(this.cmdSecureAttachFolder_Click);
            // 
            // cmdResendFiles
            // 
            resources.ApplyResources(this.cmdResendFiles, "cmdResendFiles");
            this.cmdResendFiles.Name = "cmdResendFiles";
            this.cmdResendFiles.UseVisualStyleBackColor = true;
            this.cmdResendFiles.Click += new System.EventHandler(this.cmdResendFiles_Click);
            // 
            // chkZip
            // 
            resources.ApplyResources(this.chkZip, "chkZip");
            this.chkZip.Name = "chkZip";
            this.chkZip.UseVisualStyleBackColor = true;
            // 
            // pnlContent
            // 
            resources.ApplyResources(this.pnlContent, "pnlContent");
            this.pnlContent.Name = "pnlContent";
            // 
            // bgUpdateWorker
            // 
            this.bgUpdateWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(this.bgUpdateWorker_DoWork);
            this.bgUpdateWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.bgUpdateWorker_RunWorkerCompleted);
            // 
            // ViewOperations
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.Controls.Add(this.pnlContent);
            this.Controls.Add(this.pnlTopContainer);
            this.Name = "ViewOperations";
            this.DragEnter += new System.Windows.Forms.DragEventHandler(this.ViewQueue_DragEnter);
            this.DragOver += new System.Windows.Forms.DragEventHandler(this.ViewQueue_DragOver);
            this.pnlTopContainer.ResumeLayout(false);
            this.pnlTopContainer.PerformLayout();
            this.pnlTop.ResumeLayout(false);
            this.pnlTop.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Timer timer1;
        private System.Windows.Forms.Timer timer2;
        private System.Windows.Forms.Panel pnlTopContainer;
        private FileSelector fileSelector;
        private System.Windows.Forms.Panel pnlContent;
        private System.Windows.Forms.FlowLayoutPanel pnlTop;
        private System.Windows.Forms.CheckBox chkZip;
        private ButtonWithIcon cmdConfigure;
        private ButtonWithIcon cmdSecureAttach;
        private ButtonWithIcon cmdSecureAttachFolder;
        private ButtonWithIcon cmdResendFiles;
        private ButtonWithIcon cmdFileLink;
        private System.ComponentModel.BackgroundWorker bgUpdateWorker;
    }
}
