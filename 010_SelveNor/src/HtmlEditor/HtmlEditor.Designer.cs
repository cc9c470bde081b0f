namespace SelveNor.HtmlEditor
{
	partial class HtmlEditor
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;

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
		/// Required method for Designer support.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(HtmlEditor));
			this.toolStrip1 = new System.Windows.Forms.ToolStrip();
			this.tsFontName = new System.Windows.Forms.ToolStripComboBox();
			this.tsSizes = new System.Windows.Forms.ToolStripComboBox();
			this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
			this.tsBold = new System.Windows.Forms.ToolStripButton();
			this.tsItalic = new System.Windows.Forms.ToolStripButton();
			this.tsUnderline = new System.Windows.Forms.ToolStripButton();
			this.tsInsertImage = new System.Windows.Forms.ToolStripButton();
			this.tsForeColor = new System.Windows.Forms.ToolStripButton();
			this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
			this.tsOrdered = new System.Windows.Forms.ToolStripButton();
			this.tsUnordered = new System.Windows.Forms.ToolStripButton();
			this.tsOutdent = new System.Windows.Forms.ToolStripButton();
			this.tsIndent = new System.Windows.Forms.ToolStripButton();
			this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
			this.tsLeft = new System.Windows.Forms.ToolStripButton();
			this.tsAlignCenter = new System.Windows.Forms.ToolStripButton();
			this.tsRight = new System.Windows.Forms.ToolStripButton();
			this.tsAlignJustified = new System.Windows.Forms.ToolStripButton();
			this.toolStripSeparator4 = new System.Windows.Forms.ToolStripSeparator();
			this.tsInsertTable = new System.Windows.Forms.ToolStripButton();
			this.timer1 = new System.Windows.Forms.Timer(this.components);
			this.colorDialog1 = new System.Windows.Forms.ColorDialog();
			this.imageList1 = new System.Windows.Forms.ImageList(this.components);
			this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.cutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.copyToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.pasteToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.deleteToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.editableHtmlControl1 = new HtmlEditorComponent();
			this.toolStrip1.SuspendLayout();
			this.contextMenuStrip1.SuspendLayout();
			this.SuspendLayout();
			// 
			// toolStrip1
			// 
			this.toolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.tsFontName,
			this.tsSizes,
			this.toolStripSeparator1,
			this.tsBold,
			this.tsItalic,
			this.tsUnderline,
			this.tsInsertImage,
			this.tsForeColor,
			this.toolStripSeparator2,
			this.tsOrdered,
			this.tsUnordered,
			this.tsOutdent,
			this.tsIndent,
			this.toolStripSeparator3,
			this.tsLeft,
			this.tsAlignCenter,
			this.tsRight,
			this.tsAlignJustified,
			this.toolStripSeparator4,
			this.tsInsertTable});
			resources.ApplyResources(this.toolStrip1, "toolStrip1");
			this.toolStrip1.Name = "toolStrip1";
			this.toolStrip1.ShowItemToolTips = false;
			this.toolStrip1.Enter += new System.EventHandler(this.toolStrip1_Enter);
			this.toolStrip1.Leave += new System.EventHandler(this.toolStrip1_Leave);
			// 
			// tsFontName
			// 
			this.tsFontName.Name = "tsFontName";
			resources.ApplyResources(this.tsFontName, "tsFontName");
			this.tsFontName.DropDownClosed += new System.EventHandler(this.tsFontName_DropDownClosed);
			this.tsFontName.Validated += new System.EventHandler(this.tsFontName_Validated);
			// 
			// tsSizes
			// 
			this.tsSizes.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.tsSizes.DropDownWidth = 50;
			this.tsSizes.Items.AddRange(new object[] {
			resources.GetString("tsSizes.Items"),
			resources.GetString("tsSizes.Items1"),
			resources.GetString("tsSizes.Items2"),
			resources.GetString("tsSizes.Items3"),
			resources.GetString("tsSizes.Items4"),
			resources.GetString("tsSizes.Items5"),
			resources.GetString("tsSizes.Items6"),
			resources.GetString("tsSizes.Items7"),
			resources.GetString("tsSizes.Items8"),
			resources.GetString("tsSizes.Items9")});
			this.tsSizes.Name = "tsSizes";
			resources.ApplyResources(this.tsSizes, "tsSizes");
			this.tsSizes.DropDownClosed += new System.EventHandler(this.tsSizes_DropDownClosed);
			this.tsSizes.Enter += new System.EventHandler(this.tsSizes_Enter);
			this.tsSizes.Validated += new System.EventHandler(this.tsSizes_Validated);
			// 
			// toolStripSeparator1
			// 
			this.toolStripSeparator1.Name = "toolStripSeparator1";
			resources.ApplyResources(this.toolStripSeparator1, "toolStripSeparator1");
			// 
			// tsBold
			// 
			this.tsBold.CheckOnClick = true;
			this.tsBold.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			resources.ApplyResources(this.tsBold, "tsBold");
			this.tsBold.Name = "tsBold";
			this.tsBold.CheckedChanged += new System.EventHandler(this.tsBold_CheckedChanged);
			this.tsBold.Click += new System.EventHandler(this.tsBold_Click);
			// 
			// tsItalic
			// 
			this.tsItalic.CheckOnClick = true;
			this.tsItalic.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			resources.ApplyResources(this.tsItalic, "tsItalic");
			this.tsItalic.Name = "tsItalic";
			this.tsItalic.CheckedChanged += new System.EventHandler(this.tsItalic_CheckedChanged);
			// 
			// tsUnderline
			// 
			this.tsUnderline.CheckOnClick = true;
			this.tsUnderline.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			resources.ApplyResources(this.tsUnderline, "tsUnderline");
			this.tsUnderline.Name = "tsUnderline";
			this.tsUnderline.CheckedChanged += new System.EventHandler(this.tsUnderline_CheckedChanged);
			// 
			// tsInsertImage
			// 
			this.tsInsertImage.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			resources.ApplyResources(this.tsInsertImage, "tsInsertImage");
			this.tsInsertImage.Name = "tsInsertImage";
			this.tsInsertImage.Click += new System.EventHandler(this.tsInsertImage_Click);
			// 
			// tsForeColor
			// 
			this.tsForeColor.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			resources.ApplyResources(this.tsForeColor, "tsForeColor");
			this.tsForeColor.Name = "tsForeColor";
			this.tsForeColor.Click += new System.EventHandler(this.tsForeColor_Click);
			// 
			// toolStripSeparator2
			// 
			this.toolStripSeparator2.Name = "toolStripSeparator2";
			resources.ApplyResources(this.toolStripSeparator2, "toolStripSeparator2");
			// 
			// tsOrdered
			// 
			this.tsOrdered.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			resources.ApplyResources(this.tsOrdered, "tsOrdered");
			this.tsOrdered.Name = "tsOrdered";
			this.tsOrdered.Click += new System.EventHandler(this.tsOrdered_Click);
			// 
			// tsUnordered
			// 
			this.tsUnordered.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			resources.ApplyResources(this.tsUnordered, "tsUnordered");
			this.tsUnordered.Name = "tsUnordered";
			this.tsUnordered.Click += new System.EventHandler(this.tsUnordered_Click);
			// 
			// tsOutdent
			// 
			this.tsOutdent.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			resources.ApplyResources(this.tsOutdent, "tsOutdent");
			this.tsOutdent.Name = "tsOutdent";
			this.tsOutdent.Click += new System.EventHandler(this.tsOutdent_Click);
			// 
			// tsIndent
			// 
			this.tsIndent.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			resources.ApplyResources(this.tsIndent, "tsIndent");
			this.tsIndent.Name = "tsIndent";
			this.tsIndent.Click += new System.EventHandler(this.tsIndent_Click);
			// 
			// toolStripSeparator3
			// 
			this.toolStripSeparator3.Name = "toolStripSeparator3";
			resources.ApplyResources(this.toolStripSeparator3, "toolStripSeparator3");
			// 
			// tsLeft
			// 
			this.tsLeft.CheckOnClick = true;
			this.tsLeft.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			resources.ApplyResources(this.tsLeft, "tsLeft");
			this.tsLeft.Name = "tsLeft";
			this.tsLeft.CheckedChanged += new System.EventHandler(this.tsLeft_CheckedChanged);
			this.tsLeft.Click += new System.EventHandler(this.tsLeft_Click);
			// 
			// tsAlignCenter
			// 
			this.tsAlignCenter.CheckOnClick = true;
			this.tsAlignCenter.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			resources.ApplyResources(this.tsAlignCenter, "tsAlignCenter");
			this.tsAlignCenter.Name = "tsAlignCenter";
			this.tsAlignCenter.CheckedChanged += new System.EventHandler(this.tsAlignCenter_CheckedChanged);
			// 
			// tsRight
			// 
			this.tsRight.CheckOnClick = true;
			this.tsRight.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			resources.ApplyResources(this.tsRight, "tsRight");
			this.tsRight.Name = "tsRight";
			this.tsRight.Click += new System.EventHandler(this.tsRight_Click);
			// 
			// tsAlignJustified
			// 
			this.tsAlignJustified.CheckOnClick = true;
			this.tsAlignJustified.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			resources.ApplyResources(this.tsAlignJustified, "tsAlignJustified");
			this.tsAlignJustified.Name = "tsAlignJustified";
			this.tsAlignJustified.CheckedChanged += new System.EventHandler(this.tsAlignJustified_CheckedChanged);
			// 
			// toolStripSeparator4
			// 
			this.toolStripSeparator4.Name = "toolStripSeparator4";
			resources.ApplyResources(this.toolStripSeparator4, "toolStripSeparator4");
			// 
			// tsInsertTable
			// 
			this.tsInsertTable.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			resources.ApplyResources(this.tsInsertTable, "tsInsertTable");
			this.tsInsertTable.Name = "tsInsertTable";
			this.tsInsertTable.Click += new System.EventHandler(this.tsInsertTable_Click);
			// 
			// timer1
			// 
			this.timer1.Enabled = true;
			this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
			// 
			// imageList1
			// 
			this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
			this.imageList1.TransparentColor = System.Drawing.Color.Magenta;
			this.imageList1.Images.SetKeyName(0, "Bold.bmp");
			this.imageList1.Images.SetKeyName(1, "Italic.bmp");
			this.imageList1.Images.SetKeyName(2, "Underline.bmp");
			this.imageList1.Images.SetKeyName(3, "Cut");
			this.imageList1.Images.SetKeyName(4, "Copy");
			this.imageList1.Images.SetKeyName(5, "Paste");
			this.imageList1.Images.SetKeyName(6, "Delete");
			this.imageList1.Images.SetKeyName(7, "InsertPhotos.bmp");
			this.imageList1.Images.SetKeyName(8, "ItalicHS.png");
			this.imageList1.Images.SetKeyName(9, "boldhs.png");
			this.imageList1.Images.SetKeyName(10, "underline.png");
			// 
			// contextMenuStrip1
			// 
			this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.cutToolStripMenuItem,
			this.copyToolStripMenuItem,
			this.pasteToolStripMenuItem,
			this.deleteToolStripMenuItem});
			this.contextMenuStrip1.Name = "contextMenuStrip1";
			resources.ApplyResources(this.contextMenuStrip1, "contextMenuStrip1");
			// 
			// cutToolStripMenuItem
			// 
			this.cutToolStripMenuItem.Name = "cutToolStripMenuItem";
			resources.ApplyResources(this.cutToolStripMenuItem, "cutToolStripMenuItem");
			this.cutToolStripMenuItem.Click += new System.EventHandler(this.cutToolStripMenuItem_Click);
			// 
			// copyToolStripMenuItem
			// 
			this.copyToolStripMenuItem.Name = "copyToolStripMenuItem";
			resources.ApplyResources(this.copyToolStripMenuItem, "copyToolStripMenuItem");
			this.copyToolStripMenuItem.Click += new System.EventHandler(this.copyToolStripMenuItem_Click);
			// 
			// pasteToolStripMenuItem
			// 
			this.pasteToolStripMenuItem.Name = "pasteToolStripMenuItem";
			resources.ApplyResources(this.pasteToolStripMenuItem, "pasteToolStripMenuItem");
			this.pasteToolStripMenuItem.Click += new System.EventHandler(this.pasteToolStripMenuItem_Click);
			// 
			// deleteToolStripMenuItem
			// 
			this.deleteToolStripMenuItem.Name = "deleteToolStripMenuItem";
			resources.ApplyResources(this.deleteToolStripMenuItem, "deleteToolStripMenuItem");
			this.deleteToolStripMenuItem.Click += new System.EventHandler(this.deleteToolStripMenuItem_Click);
			// 
			// editableHtmlControl1
			// 
			this.editableHtmlControl1.AllowNavigation = false;
			this.editableHtmlControl1.AllowWebBrowserDrop = false;
			this.editableHtmlControl1.BodyHtml = null;
			this.editableHtmlControl1.ContextMenuStrip = this.contextMenuStrip1;
			resources.ApplyResources(this.editableHtmlControl1, "editableHtmlControl1");
			this.editableHtmlControl1.IsWebBrowserContextMenuEnabled = false;
			this.editableHtmlControl1.Name = "editableHtmlControl1";
			this.editableHtmlControl1.ScriptErrorsSuppressed = true;
			this.editableHtmlControl1.PreviewKeyDown += new System.Windows.Forms.PreviewKeyDownEventHandler(this.editableHtmlControl1_PreviewKeyDown);
			// 
			// HtmlEditor
			// 
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.Controls.Add(this.editableHtmlControl1);
			this.Controls.Add(this.toolStrip1);
			this.Name = "HtmlEditor";
			this.toolStrip1.ResumeLayout(false);
			this.toolStrip1.PerformLayout();
			this.contextMenuStrip1.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		#endregion

		private System.Windows.Forms.ToolStrip toolStrip1;
		private HtmlEditorComponent editableHtmlControl1;
		private System.Windows.Forms.ToolStripComboBox tsFontName;
		private System.Windows.Forms.ToolStripComboBox tsSizes;
		private System.Windows.Forms.Timer timer1;
		private System.Windows.Forms.ToolStripButton tsBold;
		private System.Windows.Forms.ToolStripButton tsItalic;
		private System.Windows.Forms.ToolStripButton tsUnderline;
		private System.Windows.Forms.ToolStripButton tsForeColor;
		private System.Windows.Forms.ToolStripButton tsLeft;
		private System.Windows.Forms.ToolStripButton tsRight;
		private System.Windows.Forms.ToolStripButton tsAlignCenter;
		private System.Windows.Forms.ToolStripButton tsAlignJustified;
		private System.Windows.Forms.ColorDialog colorDialog1;
		private System.Windows.Forms.ImageList imageList1;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator3;
		private System.Windows.Forms.ToolStripButton tsOrdered;
		private System.Windows.Forms.ToolStripButton tsUnordered;
		private System.Windows.Forms.ToolStripButton tsOutdent;
		private System.Windows.Forms.ToolStripButton tsIndent;
		private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
		private System.Windows.Forms.ToolStripMenuItem cutToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem copyToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem pasteToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem deleteToolStripMenuItem;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator4;
		private System.Windows.Forms.ToolStripButton tsInsertTable;
		private System.Windows.Forms.ToolStripButton tsInsertImage;
	}
}
