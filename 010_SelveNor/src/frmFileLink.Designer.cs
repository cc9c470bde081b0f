namespace SelveNor;

partial class frmFileLink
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
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmFileLink));
            this.dtSelect = new Infragistics.Win.UltraWinEditors.UltraDateTimeEditor();
            this.requireAuthentication = new System.Windows.Forms.CheckBox();
            this.flowLayoutPanelMain = new System.Windows.Forms.FlowLayoutPanel();
            this.expirationPanel = new System.Windows.Forms.TableLayoutPanel();
            this.lblFilesExpire = new System.Windows.Forms.Label();
            this.PasswordPanel = new System.Windows.Forms.TableLayoutPanel();
            this.lblPassword = new System.Windows.Forms.Label();
            this.txtPassword = new System.Windows.Forms.TextBox();
            this.requireDownloadReceipt = new System.Windows.Forms.CheckBox();
            this.createFileLink = new System.Windows.Forms.Button();
            this.pbCreateLink = new System.Windows.Forms.ProgressBar();
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.lblFileName = new System.Windows.Forms.Label();
            this.pbUpload = new System.Windows.Forms.ProgressBar();
            this.btnCancel = new System.Windows.Forms.Button();
            this.txtUrl = new System.Windows.Forms.TextBox();
            this.tableLayoutPanel2 = new System.Windows.Forms.TableLayoutPanel();
            this.link = new System.Windows.Forms.Label();
            this.copyLink = new System.Windows.Forms.LinkLabel();
            this.toolTip = new System.Windows.Forms.ToolTip(this.components);
            this.bgUpload = new System.ComponentModel.BackgroundWorker();
            this.bgCreateLink = new System.ComponentModel.BackgroundWorker();
            this.tableLayoutContainer = new System.Windows.Forms.TableLayoutPanel();
            this.tmrRefreshInfo = new System.Windows.Forms.Timer(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.dtSelect)).BeginInit();
            this.flowLayoutPanelMain.SuspendLayout();
            this.expirationPanel.SuspendLayout();
            this.PasswordPanel.SuspendLayout();
            this.tableLayoutPanel1.SuspendLayout();
            this.tableLayoutPanel2.SuspendLayout();
            this.tableLayoutContainer.SuspendLayout();
            this.SuspendLayout();
            // 
            // dtSelect
            // 
            this.dtSelect.DateTime = new System.DateTime(2014, 8, 10, 0, 0, 0, 0);
            resources.ApplyResources(this.dtSelect, "dtSelect");
            this.dtSelect.Name = "dtSelect";
            this.dtSelect.Value = new System.DateTime(2014, 8, 10, 0, 0, 0, 0);
            // 
            // requireAuthentication
            // 
            resources.ApplyResources(this.requireAuthentication, "requireAuthentication");
            this.requireAuthentication.Name = "requireAuthentication";
            this.requireAuthentication.UseVisualStyleBackColor = true;
            // 
            // flowLayoutPanelMain
            // 
            resources.ApplyResources(this.flowLayoutPanelMain, "flowLayoutPanelMain");
            this.flowLayoutPanelMain.Controls.Add(this.expirationPanel);
            this.flowLayoutPanelMain.Controls.Add(this.PasswordPanel);
            this.flowLayoutPanelMain.Controls.Add(this.requireAuthentication);
            this.flowLayoutPanelMain.Controls.Add(this.requireDownloadReceipt);
            this.flowLayoutPanelMain.Controls.Add(this.createFileLink);
            this.flowLayoutPanelMain.Controls.Add(this.pbCreateLink);
            this.flowLayoutPanelMain.Name = "flowLayoutPanelMain";
            // 
            // expirationPanel
            // 
            resources.ApplyResources(this.expirationPanel, "expirationPanel");
            this.expirationPanel.Controls.Add(this.lblFilesExpire, 0, 0);
            this.expirationPanel.Controls.Add(this.dtSelect, 1, 0);
            this.flowLayoutPanelMain.SetFlowBreak(this.expirationPanel, true);
            this.expirationPanel.Name = "expirationPanel";
            // 
            // lblFilesExpire
            // 
            resources.ApplyResources(this.lblFilesExpire, "lblFilesExpire");
            this.lblFilesExpire.Name = "lblFilesExpire";
            // 
            // PasswordPanel
            // 
            resources.ApplyResources(this.PasswordPanel, "PasswordPanel");
            this.PasswordPanel.Controls.Add(this.lblPassword, 0, 0);
            this.PasswordPanel.Controls.Add(this.txtPassword, 1, 0);
            this.PasswordPanel.Name = "PasswordPanel";
            // 
            // lblPassword
            // 
            resources.ApplyResources(this.lblPassword, "lblPassword");
            this.lblPassword.Name = "lblPassword";
            // 
            // txtPassword
            // 
            resources.ApplyResources(this.txtPassword, "txtPassword");
            this.txtPassword.Name = "txtPassword";
            // 
            // requireDownloadReceipt
            // 
            resources.ApplyResources(this.requireDownloadReceipt, "requireDownloadReceipt");
            this.requireDownloadReceipt.Checked = true;
            this.requireDownloadReceipt.CheckState = System.Windows.Forms.CheckState.Checked;
            this.flowLayoutPanelMain.SetFlowBreak(this.requireDownloadReceipt, true);
            this.requireDownloadReceipt.Name = "requireDownloadReceipt";
            this.requireDownloadReceipt.UseVisualStyleBackColor = true;
            // 
            // createFileLink
            // 
            resources.ApplyResources(this.createFileLink, "createFileLink");
            this.createFileLink.Name = "createFileLink";
            this.createFileLink.UseVisualStyleBackColor = true;
            this.createFileLink.Click += new System.EventHandler(this.cmdCreateFileLink_Click);
            // 
            // pbCreateLink
            // 
            resources.ApplyResources(this.pbCreateLink, "pbCreateLink");
            this.pbCreateLink.Name = "pbCreateLink";
            this.pbCreateLink.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            this.pbCreateLink.Value = 33;
            // 
            // tableLayoutPanel1
            // 
            resources.ApplyResources(this.tableLayoutPanel1, "tableLayoutPanel1");
            this.tableLayoutPanel1.Controls.Add(this.lblFileName, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.pbUpload, 1, 0);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            // 
            // lblFileName
            // 
            resources.ApplyResources(this.lblFileName, "lblFileName");
            this.lblFileName.Name = "lblFileName";
            // 
            // pbUpload
            // 
            resources.ApplyResources(this.pbUpload, "pbUpload");
            this.pbUpload.Name = "pbUpload";
            // 
            // btnCancel
            // 
            resources.ApplyResources(this.btnCancel, "btnCancel");
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.cmdCancel_Click);
            // 
            // txtUrl
            // 
            resources.ApplyResources(this.txtUrl, "txtUrl");
            this.txtUrl.Name = "txtUrl";
            this.txtUrl.ReadOnly = true;
            // 
            // tableLayoutPanel2
            // 
            resources.ApplyResources(this.tableLayoutPanel2, "tableLayoutPanel2");
            this.tableLayoutPanel2.Controls.Add(this.link, 0, 0);
            this.tableLayoutPanel2.Controls.Add(this.txtUrl, 1, 0);
            this.tableLayoutPanel2.Controls.Add(this.copyLink, 0, 1);
            this.tableLayoutPanel2.Name = "tableLayoutPanel2";
            // 
            // link
            // 
            resources.ApplyResources(this.link, "link");
            this.link.Name = "link";
            // 
            // copyLink
            // 
            resources.ApplyResources(this.copyLink, "copyLink");
            this.tableLayoutPanel2.SetColumnSpan(this.copyLink, 2);
            this.copyLink.Name = "copyLink";
            this.copyLink.TabStop = true;
            this.copyLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.cmdCopy_LinkClicked);
            // 
            // bgUpload
            // 
            this.bgUpload.WorkerReportsProgress = true;
            this.bgUpload.WorkerSupportsCancellation = true;
            this.bgUpload.DoWork += new System.ComponentModel.DoWorkEventHandler(this.bgWorker_DoWork);
            this.bgUpload.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.bgWorker_ProgressChanged);
            this.bgUpload.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.bgWorker_RunWorkerCompleted);
            // 
            // bgCreateLink
            // 
            this.bgCreateLink.DoWork += new System.ComponentModel.DoWorkEventHandler(this.bgCreateLink_DoWork);
            this.bgCreateLink.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.bgCreateLink_RunWorkerCompleted);
            // 
            // tableLayoutContainer
            // 
            resources.ApplyResources(this.tableLayoutContainer, "tableLayoutContainer");
            this.tableLayoutContainer.Controls.Add(this.tableLayoutPanel1, 0, 0);
            this.tableLayoutContainer.Controls.Add(this.btnCancel, 0, 3);
            this.tableLayoutContainer.Controls.Add(this.flowLayoutPanelMain, 0, 1);
            this.tableLayoutContainer.Controls.Add(this.tableLayoutPanel2, 0, 2);
            this.tableLayoutContainer.Name = "tableLayoutContainer";
            // 
            // tmrRefreshInfo
            // 
            this.tmrRefreshInfo.Interval = 1000;
            this.tmrRefreshInfo.Tick += new System.EventHandler(this.tmrRefreshInfo_Tick);
            // 
            // frmFileLink
            // 
            this.AcceptButton = this.createFileLink;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.BackColor = System.Drawing.SystemColors.Window;
            this.CancelButton = this.btnCancel;
            this.Controls.Add(this.tableLayoutContainer);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
            this.Name = "frmFileLink";
            this.TopMost = true;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.frmFileLink_FormClosing);
            ((System.ComponentModel.ISupportInitialize)(this.dtSelect)).EndInit();
            this.flowLayoutPanelMain.ResumeLayout(false);
            this.flowLayoutPanelMain.PerformLayout();
            this.expirationPanel.ResumeLayout(false);
            this.expirationPanel.PerformLayout();
            this.PasswordPanel.ResumeLayout(false);
            this.PasswordPanel.PerformLayout();
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel1.PerformLayout();
            this.tableLayoutPanel2.ResumeLayout(false);
            this.tableLayoutPanel2.PerformLayout();
            this.tableLayoutContainer.ResumeLayout(false);
            this.tableLayoutContainer.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

    }

    #endregion Windows Form Designer generated code

    private System.Windows.Forms.CheckBox requireAuthentication;
    private System.Windows.Forms.FlowLayoutPanel flowLayoutPanelMain;
    private System.Windows.Forms.CheckBox requireDownloadReceipt;
    private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
    private System.Windows.Forms.Button createFileLink;
    private System.Windows.Forms.Label lblFileName;
    private System.Windows.Forms.ProgressBar pbUpload;
    private System.Windows.Forms.Button btnCancel;
    private System.Windows.Forms.TextBox txtUrl;
    private System.Windows.Forms.TableLayoutPanel tableLayoutPanel2;
    private System.Windows.Forms.Label link;
    private System.Windows.Forms.LinkLabel copyLink;
    private Infragistics.Win.UltraWinEditors.UltraDateTimeEditor dtSelect;
    private System.Windows.Forms.ToolTip toolTip;
    private System.ComponentModel.BackgroundWorker bgUpload;
    private System.ComponentModel.BackgroundWorker bgCreateLink;
    private System.Windows.Forms.ProgressBar pbCreateLink;
    private System.Windows.Forms.TableLayoutPanel tableLayoutContainer;
    private System.Windows.Forms.TableLayoutPanel expirationPanel;
    private System.Windows.Forms.Label lblFilesExpire;
    private System.Windows.Forms.TableLayoutPanel PasswordPanel;
    private System.Windows.Forms.Label lblPassword;
    private System.Windows.Forms.TextBox txtPassword;
    private System.Windows.Forms.Timer tmrRefreshInfo;
}
