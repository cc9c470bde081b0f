namespace SelveNor
{
	partial class frmViewOperations
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.ContextMenuStrip contextMenuStrip;
		private System.Windows.Forms.ToolStripMenuItem tsShow;
		private System.Windows.Forms.ToolStripMenuItem tsConfigure;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
		private System.Windows.Forms.ToolStripMenuItem tsExit;
		private System.Windows.Forms.NotifyIcon notifyIcon;
		private System.Windows.Forms.Button btnClose;
		private System.Windows.Forms.Timer timerCLI;
		private System.ComponentModel.BackgroundWorker backgroundWorkerCLILaunch;
		private System.Windows.Forms.ToolStripMenuItem tsConfigureSync;
		private System.Windows.Forms.Timer timerNotify;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose( bool disposing )
		{
			if( disposing && ( components != null ) )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager( typeof( frmViewOperations ) );
			this.contextMenuStrip = new System.Windows.Forms.ContextMenuStrip( this.components );
			this.tsShow = new System.Windows.Forms.ToolStripMenuItem();
			this.tsConfigure = new System.Windows.Forms.ToolStripMenuItem();
			this.tsConfigureSync = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
			this.tsExit = new System.Windows.Forms.ToolStripMenuItem();
			this.notifyIcon = new System.Windows.Forms.NotifyIcon( this.components );
			this.btnClose = new System.Windows.Forms.Button();
			this.timerCLI = new System.Windows.Forms.Timer( this.components );
			this.backgroundWorkerCLILaunch = new System.ComponentModel.BackgroundWorker();
			this.timerNotify = new System.Windows.Forms.Timer( this.components );
			this.contextMenuStrip.SuspendLayout();
			this.SuspendLayout();
			// 
			// contextMenuStrip1
			// 
			this.contextMenuStrip.Items.AddRange( new System.Windows.Forms.ToolStripItem[] {
            this.tsShow,
            this.tsConfigure,
            this.tsConfigureSync,
            this.toolStripSeparator1,
            this.tsExit} );
			this.contextMenuStrip.LayoutStyle = System.Windows.Forms.ToolStripLayoutStyle.Table;
			this.contextMenuStrip.Name = "contextMenuStrip1";
			resources.ApplyResources( this.contextMenuStrip, "contextMenuStrip" );
			// 
			// tsShow
			// 
			this.tsShow.Name = "tsShow";
			resources.ApplyResources( this.tsShow, "tsShow" );
			this.tsShow.Click += new System.EventHandler( this.tsShow_Click );
			// 
			// tsConfigure
			// 
			this.tsConfigure.Name = "tsConfigure";
			resources.ApplyResources( this.tsConfigure, "tsConfigure" );
			this.tsConfigure.Click += new System.EventHandler( this.tsConfigure_Click );
			// 
			// tsConfigureSync
			// 
			this.tsConfigureSync.Name = "tsConfigureSync";
			resources.ApplyResources( this.tsConfigureSync, "tsConfigureSync" );
			this.tsConfigureSync.Click += new System.EventHandler( this.tsConfigureSync_Click );
			// 
			// toolStripSeparator1
			// 
			this.toolStripSeparator1.Name = "toolStripSeparator1";
			resources.ApplyResources( this.toolStripSeparator1, "toolStripSeparator1" );
			// 
			// tsExit
			// 
			this.tsExit.Name = "tsExit";
			resources.ApplyResources( this.tsExit, "tsExit" );
			this.tsExit.Click += new System.EventHandler( this.tsExit_Click );
			// 
			// notifyIcon1
			// 
			this.notifyIcon.ContextMenuStrip = this.contextMenuStrip;
			resources.ApplyResources( this.notifyIcon, "notifyIcon" );
			this.notifyIcon.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler( this.notifyIcon1_MouseDoubleClick );
			// 
			// btnClose
			// 
			this.btnClose.DialogResult = System.Windows.Forms.DialogResult.OK;
			resources.ApplyResources( this.btnClose, "btnClose" );
			this.btnClose.Name = "btnClose";
			this.btnClose.TabStop = false;
			this.btnClose.UseVisualStyleBackColor = true;
			this.btnClose.Click += new System.EventHandler( this.button1_Click );
			// 
			// timerCLI
			// 
			this.timerCLI.Enabled = true;
			this.timerCLI.Interval = 100000;
			this.timerCLI.Tick += new System.EventHandler( this.timerCLI_Tick );
			// 
			// backgroundWorkerCLILaunch
			// 
			this.backgroundWorkerCLILaunch.DoWork += new System.ComponentModel.DoWorkEventHandler( this.backgroundWorkerCLILaunch_DoWork );
			// 
			// timerNotify
			// 
			this.timerNotify.Interval = 10000;
			// 
			// frmViewOperations
			// 
			this.AcceptButton = this.btnClose;
			this.AllowDrop = true;
			resources.ApplyResources( this, "$this" );
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.CancelButton = this.btnClose;
			this.Controls.Add( this.btnClose );
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "frmViewOperations";
			this.Opacity = 0.5;
			this.TopMost = true;
			this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
			this.FormClosed += new System.Windows.Forms.FormClosedEventHandler( this.frmViewOperations_FormClosed );
			this.DragDrop += new System.Windows.Forms.DragEventHandler( this.frmViewQueue_DragDrop );
			this.DragEnter += new System.Windows.Forms.DragEventHandler( this.frmViewQueue_DragEnter );
			this.DragOver += new System.Windows.Forms.DragEventHandler( this.frmViewQueue_DragOver );
			this.contextMenuStrip.ResumeLayout( false );
			this.ResumeLayout( false );

		}

		#endregion
	}
}
