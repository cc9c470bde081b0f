/*
 * Builds a panel of send controls, a file list and two progress bars, and exposes them to callers
 * only through skin wrapper interfaces that SkinFactory creates in the constructor. The
 * constructor creates and places the child controls, applies localized text through
 * ReapplyUiResources, and then wraps each control. ReapplyUiResources always ends in
 * AfterApplyingUiResources, which realigns the top row and sizes the security selector. Button
 * clicks and context menu commands become events, kept in one EventHandlerList under static keys
 * and raised by FireEvent. The host calls CalculateDesiredHeight to size the panel, and that call
 * also shows or hides the top row and the list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Infragistics.Win;
using Infragistics.Win.UltraWinEditors;
using Infragistics.Win.Misc;
using System.Diagnostics;

namespace SelveNor.WinUI.Skins {
    /// <summary>
    /// Callers reach the inner controls only through the wrapper properties, because every control
    /// field is private.
    /// </summary>
    public sealed class ProgressControlSkin : UserControl, IProgressControlSkin, ISkin {
        #region Constructor
        /// <summary>
        /// Order matters here. InitializeComponent creates every control field and FixDpi then
        /// corrects sizes. ReapplyUiResources runs before any wrapper exists, and it reaches the
        /// controls directly and touches no *Skin field, all of which are still null at that point.
        /// </summary>
        public ProgressControlSkin()
        {
            InitializeComponent();

            // Set size and location correctly if using non-standard DPI setting
            WindowsFormUtilities.FixDpi(this);

            ReapplyUiResources();

            // Each Create call wraps the given control and hands the wrapper back through the out
            // parameter into the matching private field, which the interface properties then
            // return.
            SkinFactory.Instance.Create<ISkinButton, UltraButton>(SendBox, out SendBoxSkin);
            SkinFactory.Instance.Create<ISkinButton, UltraButton>(btnOptions, out OptionsBoxSkin);
            SkinFactory.Instance.Create<ISkinButton, UltraButton>(SecureAttachbox, out SecureAttachBoxSkin);
            SkinFactory.Instance.Create<ISkinButton, UltraButton>(SecureAttachFolderBox, out SecureAttachFolderBoxSkin);
            SkinFactory.Instance.Create<ISkinButton, UltraButton>(ResendFilesBox, out ResendFilesBoxSkin);
            SkinFactory.Instance.Create<ISkinButton, UltraButton>(SecureSendBox, out SecureSendBoxSkin);

            SkinFactory.Instance.Create<ISkinOptionSelector, CheckBox>(chkAutoStartSendingFiles, out AutoStartSendSkin);
            SkinFactory.Instance.Create<ISkinOptionSelector, CheckBox>(chkPrivateMessage, out PrivateMessageSkin);
            SkinFactory.Instance.Create<ISkinOptionSelector, CheckBox>(chkCreateZipArchive, out ZipFileSkin);

            SkinFactory.Instance.Create<ISkinDateValueSelector, UltraDateTimeEditor>(dtSelect, out ExpirationDateSkin);
            // Only when the date wrapper also implements IWinControlSkinElement is labelExpire
            // registered as its child through SetChildren. Otherwise the label is not attached to
            // the wrapper.
            IWinControlSkinElement winControlSkinElement = ExpirationDateSkin as IWinControlSkinElement;
            if (winControlSkinElement != null) {
                winControlSkinElement.SetChildren(new Control[] { labelExpire });
            }

            SkinFactory.Instance.Create<ISkinIntValueEditor, UltraNumericEditor>(numDownloads, out ExpirationCountSkin);
            // The same optional child registration as above, here for lblDownloads and the numeric
            // editor's wrapper.
            winControlSkinElement = ExpirationCountSkin as IWinControlSkinElement;
            if (winControlSkinElement != null) {
                winControlSkinElement.SetChildren(new Control[] { lblDownloads });
            }

            // The combo and the panel that holds it are passed together, so the selector wrapper
            // receives both controls.
            SkinFactory.Instance.Create<ISkinListSelector, UltraComboEditor, Panel>(cmdSelectSecure, pnlSelectSecure, out SecurityModeSelectorSkin);

            SkinFactory.Instance.Create<ISkinProgressIndicator, Infragistics.Win.UltraWinProgressBar.UltraProgressBar>(pbCurrent, out ProgressCurrentSkin);
            SkinFactory.Instance.Create<ISkinProgressIndicator, Infragistics.Win.UltraWinProgressBar.UltraProgressBar>(pbTotal, out ProgressTotalSkin);

            // ItemsSelectorSkin is what the context menu code uses for Select all and for reading
            // the current selection.
            SkinFactory.Instance.Create<ISkinMultipleSelector, Infragistics.Win.UltraWinListView.UltraListView>(lvItems, out ItemsSelectorSkin);

            SkinFactory.Instance.Create<ISkinButton, Button>(btnClosePanel, out ClosePanelSkin);



            // The lookup by key sits in an empty catch, so any exception from it leaves the menu
            // item with whatever image it already had and does not stop construction.
            try {
                deleteToolStripMenuItem.Image = imageList16.Images["paperclip_delete.png"];
            } catch { }
        }
        /// <summary>
        /// The host major version picks the background. Two listed versions map to
        /// SystemColors.Control and SystemColors.Window, while the first listed case and the
        /// default share one fixed RGB color, so any unlisted version gets that same color.
        /// </summary>
        protected override void OnLoad(EventArgs e) {
            base.OnLoad(e);

            switch (HostParameters.MsOfficeHostMajorVersion) {
                case MsOfficeVersion.Office12:
                    this.BackColor = Color.FromArgb(191, 223, 255);
                    break;
                case MsOfficeVersion.Office14:
                    this.BackColor = SystemColors.Control;
                    break;
                case MsOfficeVersion.Office15:
                    this.BackColor = SystemColors.Window;
                    break;
                default:
                    this.BackColor = Color.FromArgb(191, 223, 255);
                    break;
            }

        }
        /// <summary>
        /// Runs at the end of every ReapplyUiResources call to bring the layout back in line after
        /// resource values have been applied. Each property is compared before it is written, so a
        /// repeated call that finds everything in place assigns nothing.
        /// </summary>
        private void AfterApplyingUiResources()
        {
            // Both labels sit in pnlBottom, and UpdateWidth makes their columns auto-size so the
            // text fits.
            UpdateWidth(labelCurrent);
            UpdateWidth(labelTotal);

            // SendBox is the reference for the top row. Every other control in pnlTop except
            // btnOptions takes its Top and Height, so labels, editors and the selector panel all
            // line up with it.
            var btn = this.SendBox;
            foreach (Control control in this.pnlTop.Controls)
            {
                if (control != btn && control != this.btnOptions)
                {
                    if (control.Top != btn.Top)
                    {
                        control.Top = btn.Top;
                    }
                    if (control.Height != btn.Height)
                    {
                        control.Height = btn.Height;
                    }
                    // Children of a panel in the row are centered vertically. For example, a panel
                    // 24 high holding a child 20 high gives a top of (24 - 20) / 2 = 2. Integer
                    // division rounds down, so an odd difference leaves the extra pixel below, and
                    // a child taller than its panel gets a negative top.
                    var panel = control as Panel;
                    if (panel != null)
                    {
                        foreach (Control childcontrol in panel.Controls)
                        {
                            int top = (panel.Height - childcontrol.Height) / 2;
                            if (childcontrol.Top != top)
                            {
                                childcontrol.Top = top;
                            }
                        }
                    }
                }
            }
            // The combo is then pinned inside pnlSelectSecure at left 0, top 1 and the full panel
            // width, anchored left, top and right so it stretches with the panel. This overrides
            // the centered top that the loop above set, since pnlSelectSecure is one of the panels
            // it visited.
            if (this.cmdSelectSecure.Left != 0)
            {
                this.cmdSelectSecure.Left = 0;
            }
            if (this.cmdSelectSecure.Top != 1)
            {
                this.cmdSelectSecure.Top = 1;
            }
            if (this.cmdSelectSecure.Width != pnlSelectSecure.Width)
            {
                this.cmdSelectSecure.Width = pnlSelectSecure.Width;
            }
            AnchorStyles anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            if (this.cmdSelectSecure.Anchor != anchor)
            {
                this.cmdSelectSecure.Anchor = anchor;
            }
            // Text can only be measured once the combo has a window handle and at least one item;
            // otherwise this widening step is skipped. Only the first item is measured, plus 30
            // pixels, so a first item 150 pixels wide asks for 180.
            if (this.cmdSelectSecure.IsHandleCreated && this.cmdSelectSecure.Items.Count > 0)
            {
                int width;
                using (var g = Graphics.FromHwnd(this.cmdSelectSecure.Handle))
                {
                    width = (int)g.MeasureString(this.cmdSelectSecure.Items[0].ToString(), this.cmdSelectSecure.Font).Width + 30; // 30 tricky to find out exact value
                }
                // Only the panel is widened, and the combo follows through its right anchor. The
                // panel is never narrowed here.
                if (this.cmdSelectSecure.Width < width)
                {
                    pnlSelectSecure.Width = width;
                }
            }
            // Keeps one pixel of room under the combo to match its top offset of 1. A combo 21
            // high needs a panel at least 22 high.
            if (pnlSelectSecure.Height < this.cmdSelectSecure.Height + 1)
            {
                pnlSelectSecure.Height = this.cmdSelectSecure.Height + 1;
            }
            // Only when UseFlatMode is left at Default is the button sized from numDownloads: side
            // = min(21, editor height + 3) and image = min(16, ceil(side / 2)). An editor 18 high
            // gives a side of 21 and an image of ceil(10.5) = 11. An editor 14 high gives a side
            // of 17 and an image of 9.
            if (this.btnOptions.UseFlatMode == Infragistics.Win.DefaultableBoolean.Default)
            {
                this.btnOptions.Margin = numDownloads.Margin;
                int size = Math.Min(21, numDownloads.Height + 3);
                this.btnOptions.Size = new Size(size, size);
                int imagesize = (int)Math.Min(16, Math.Ceiling(size / 2f));
                this.btnOptions.ImageSize = new Size(imagesize, imagesize);
            }
        }
        #endregion

        #region IProgressControlSkin Members

        /// <summary>
        /// Explicit interface implementations, so these wrappers are reachable only through an
        /// IProgressControlSkin reference and not through the class type.
        /// </summary>
        ISkinButton IProgressControlSkin.SendBox { get { return SendBoxSkin; } }
        ISkinIntValueEditor IProgressControlSkin.ExpirationCount { get { return ExpirationCountSkin; } }
        ISkinButton IProgressControlSkin.SecureAttachBox { get { return SecureAttachBoxSkin; } }
        ISkinButton IProgressControlSkin.SecureAttachFolderBox { get { return SecureAttachFolderBoxSkin; } }
        ISkinButton IProgressControlSkin.ResendFilesBox { get { return ResendFilesBoxSkin; } }
        ISkinButton IProgressControlSkin.SecureSendBox { get { return SecureSendBoxSkin; } }
        ISkinButton IProgressControlSkin.OptionsBox { get { return OptionsBoxSkin; } }
        ISkinButton IProgressControlSkin.ClosePanel { get { return ClosePanelSkin; } }
        #endregion

        #region IProgressControlSkin Events
        /// <summary>
        /// Handlers are stored in the shared events list under a static key instead of a delegate
        /// field, and FireEvent looks them up by that same key.
        /// </summary>
        public event EventHandler ProgressPanelDoHide { add { events.AddHandler(evtKey_ProgressPanelDoHide, value); } remove { events.RemoveHandler(evtKey_ProgressPanelDoHide, value); } }
        #endregion

        #region IProgressControlSkin Properties
        /// <summary>
        /// The setter stores the flag and shows or hides pnlBottom, the row with both labels, both
        /// progress bars and both cancel buttons. The getter returns the stored flag, not
        /// pnlBottom.Visible, so it can read true while a hidden parent keeps the row from showing.
        /// </summary>
        [DefaultValue(true)]
        public bool ProgressPanelVisible { get { return progressPanelVisible; } set { progressPanelVisible = value; pnlBottom.Visible = value; } }

        #endregion
        /// <summary>
        /// Raised by btnCancelUpload_Click and btnCancelUploadAll_Click respectively.
        /// </summary>
        public event EventHandler DoCancelCurrent { add { events.AddHandler(evtKey_DoCancelCurrent, value); } remove { events.RemoveHandler(evtKey_DoCancelCurrent, value); } }
        public event EventHandler DoCancelAll { add { events.AddHandler(evtKey_DoCancelAll, value); } remove { events.RemoveHandler(evtKey_DoCancelAll, value); } }

        #region Private fields
        /// <summary>
        /// One list holds the handlers of every event of this control, each under its own static
        /// key. Dispose releases it.
        /// </summary>
        private EventHandlerList events = new EventHandlerList();
        /// <summary>
        /// Starts true to match the DefaultValue attribute on ProgressPanelVisible.
        /// </summary>
        private bool progressPanelVisible = true;

        /// <summary>
        /// Filled by the constructor's SkinFactory calls; these fields stay null until those calls
        /// have run.
        /// </summary>
        private ISkinButton SendBoxSkin;
        private ISkinButton OptionsBoxSkin;
        private ISkinButton SecureAttachBoxSkin;
        private ISkinButton SecureAttachFolderBoxSkin;
        private ISkinButton ResendFilesBoxSkin;
        private ISkinButton SecureSendBoxSkin;
        private ISkinButton ClosePanelSkin;
        private ISkinOptionSelector AutoStartSendSkin;
        private ISkinOptionSelector ZipFileSkin;
        private ISkinOptionSelector PrivateMessageSkin;
        private ISkinDateValueSelector ExpirationDateSkin;
        private ISkinIntValueEditor ExpirationCountSkin;
        private ISkinListSelector SecurityModeSelectorSkin;
        private ISkinProgressIndicator ProgressCurrentSkin;
        private ISkinProgressIndicator ProgressTotalSkin;
        private ISkinMultipleSelector ItemsSelectorSkin;

        /// <summary>
        /// Owns the components created with it, namely the context menu, tool tip, timer and both
        /// image lists, and is disposed in Dispose.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private Infragistics.Win.UltraWinEditors.UltraDateTimeEditor dtSelect;
        private System.Windows.Forms.Label lblDownloads;
        private Infragistics.Win.UltraWinEditors.UltraNumericEditor numDownloads;
        private System.Windows.Forms.CheckBox chkPrivateMessage;
        private System.Windows.Forms.TableLayoutPanel tableContainer;
        private System.Windows.Forms.FlowLayoutPanel pnlOptionsV3;
        private System.Windows.Forms.CheckBox chkCreateZipArchive;
        private System.Windows.Forms.CheckBox chkAutoStartSendingFiles;
        private System.Windows.Forms.Label labelAccessRestriction;
        private Infragistics.Win.Misc.UltraButton SecureAttachbox;
        private System.Windows.Forms.ImageList imageList16;
        private System.Windows.Forms.Button btnClosePanel;
        private System.Windows.Forms.ToolTip toolTip;
        private System.Windows.Forms.FlowLayoutPanel pnlTop;
        private Infragistics.Win.Misc.UltraButton SendBox;
        private Infragistics.Win.Misc.UltraButton SecureAttachFolderBox;
        private Infragistics.Win.Misc.UltraButton ResendFilesBox;
        private Infragistics.Win.Misc.UltraButton SecureSendBox;
        private System.Windows.Forms.Panel pnlSelectSecure;
        private Infragistics.Win.UltraWinEditors.UltraComboEditor cmdSelectSecure;
        private System.Windows.Forms.Label labelExpire;
        private Infragistics.Win.Misc.UltraButton btnOptions;
        private Infragistics.Win.UltraWinListView.UltraListView lvItems;
        private System.Windows.Forms.ContextMenuStrip contextMenu;
        private System.Windows.Forms.ToolStripMenuItem openToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem deleteToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator;
        private System.Windows.Forms.ToolStripMenuItem selectAllToolStripMenuItem;
        private System.Windows.Forms.TableLayoutPanel pnlBottom;
        private System.Windows.Forms.Label labelCurrent;
        private Infragistics.Win.UltraWinProgressBar.UltraProgressBar pbCurrent;
        private Infragistics.Win.UltraWinProgressBar.UltraProgressBar pbTotal;
        private System.Windows.Forms.Label labelTotal;
        private System.Windows.Forms.Button btnCancelUploadAll;
        private System.Windows.Forms.Button btnCancelUpload;
        private System.Windows.Forms.Timer _tmrRefresh;
        private System.Windows.Forms.ImageList imageList32;
        #endregion

        #region Private methods

        #region FireEvent

        /// <summary>
        /// Looks up the combined delegate stored under key and invokes it with this control as
        /// sender and EventArgs.Empty. When no handler was added under that key, the lookup yields
        /// null and nothing is raised.
        /// </summary>
        private void FireEvent(object key) {
            EventHandler handler = (EventHandler)events[key];
            if(handler != null) {
                handler(this, EventArgs.Empty);
            }
        }

        #endregion

        #region AfterLoad

        /// <summary>
        /// Makes the pnlBottom column that holds c auto-size. If the panel has no column styles
        /// yet, it instead builds six columns (auto, 50 percent, auto, auto, 50 percent, auto)
        /// matching labelCurrent, pbCurrent, btnCancelUpload, labelTotal, pbTotal and
        /// btnCancelUploadAll at columns 0 to 5, so the two bars share the spare width equally.
        /// </summary>
        private void UpdateWidth(Control c) {
            try {
                if (pnlBottom.ColumnStyles.Count == 0) {
                    pnlBottom.Dock = DockStyle.Fill;
                    pnlBottom.ColumnStyles.Add(new ColumnStyle() { SizeType = SizeType.AutoSize });
                    pnlBottom.ColumnStyles.Add(new ColumnStyle() { SizeType = SizeType.Percent, Width = 50 });
                    pnlBottom.ColumnStyles.Add(new ColumnStyle() { SizeType = SizeType.AutoSize });
                    pnlBottom.ColumnStyles.Add(new ColumnStyle() { SizeType = SizeType.AutoSize });
                    pnlBottom.ColumnStyles.Add(new ColumnStyle() { SizeType = SizeType.Percent, Width = 50 });
                    pnlBottom.ColumnStyles.Add(new ColumnStyle() { SizeType = SizeType.AutoSize });
                } else {
                    // If c sits beyond the existing styles, zero-width absolute columns are
                    // appended until index idx exists. For example, with three styles and idx 4,
                    // two columns are added and then column 4 is switched to auto-size.
                    var idx = pnlBottom.GetColumn(c);
                    for (; pnlBottom.ColumnStyles.Count <= idx;) {
                        pnlBottom.ColumnStyles.Add(new ColumnStyle() { SizeType = SizeType.Absolute, Width = 0 });
                    }
                    pnlBottom.ColumnStyles[idx].SizeType = SizeType.AutoSize;
                }
            } catch (Exception e) {
                // Any layout exception is logged through Trace and swallowed, so a failure here
                // does not stop ReapplyUiResources.
                System.Diagnostics.Trace.TraceError(e.ToString());
            }
        }

        #endregion

        #region Dispose

        /// <summary>
        /// The events list and the components container are disposed only when disposing is true,
        /// not from a finalizer. The base call then disposes the child controls.
        /// </summary>
        protected override void Dispose(bool disposing) {
            Trace.WriteLine(@"ProgressControlSkin::Dispose");

            if(disposing) {
                events.Dispose();
                if(components != null) components.Dispose();

            }
            base.Dispose(disposing);
        }
        #endregion

        #region Component Designer generated code
        /// <summary>
        /// Creates every child control and places pnlTop, pnlOptionsV3, lvItems and pnlBottom in
        /// rows 0 to 3 of tableContainer. It also loads values from the resource file and wires the
        /// click, menu, mouse and layout handlers. Layout stays suspended for the whole build and
        /// resumes at the end, so the containers lay out only after all children are set.
        /// </summary>
        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SelveNor.WinUI.Skins.ProgressControlSkin));
            Infragistics.Win.Appearance appearance1 = new Infragistics.Win.Appearance();
            Infragistics.Win.Appearance appearance2 = new Infragistics.Win.Appearance();
            this.lvItems = new Infragistics.Win.UltraWinListView.UltraListView();
            this.contextMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.openToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.deleteToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator = new System.Windows.Forms.ToolStripSeparator();
            this.selectAllToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.imageList16 = new System.Windows.Forms.ImageList(this.components);
            this.pnlBottom = new System.Windows.Forms.TableLayoutPanel();
            this.pbCurrent = new Infragistics.Win.UltraWinProgressBar.UltraProgressBar();
            this.pbTotal = new Infragistics.Win.UltraWinProgressBar.UltraProgressBar();
            this.labelTotal = new System.Windows.Forms.Label();
            this.btnCancelUploadAll = new System.Windows.Forms.Button();
            this.btnCancelUpload = new System.Windows.Forms.Button();
            this.labelCurrent = new System.Windows.Forms.Label();
            this.pnlTop = new System.Windows.Forms.FlowLayoutPanel();
            this.SendBox = new Infragistics.Win.Misc.UltraButton();
            this.SecureAttachbox = new Infragistics.Win.Misc.UltraButton();
            this.SecureAttachFolderBox = new Infragistics.Win.Misc.UltraButton();
            this.ResendFilesBox = new Infragistics.Win.Misc.UltraButton();
            this.SecureSendBox = new Infragistics.Win.Misc.UltraButton();
            this.labelAccessRestriction = new System.Windows.Forms.Label();
            this.pnlSelectSecure = new System.Windows.Forms.Panel();
            this.cmdSelectSecure = new Infragistics.Win.UltraWinEditors.UltraComboEditor();
            this.labelExpire = new System.Windows.Forms.Label();
            this.dtSelect = new Infragistics.Win.UltraWinEditors.UltraDateTimeEditor();
            this.lblDownloads = new System.Windows.Forms.Label();
            this.numDownloads = new Infragistics.Win.UltraWinEditors.UltraNumericEditor();
            this.chkPrivateMessage = new System.Windows.Forms.CheckBox();
            this.btnOptions = new Infragistics.Win.Misc.UltraButton();
            this.btnClosePanel = new System.Windows.Forms.Button();
            this.toolTip = new System.Windows.Forms.ToolTip(this.components);
            this.tableContainer = new System.Windows.Forms.TableLayoutPanel();
            this.pnlOptionsV3 = new System.Windows.Forms.FlowLayoutPanel();
            this.chkCreateZipArchive = new System.Windows.Forms.CheckBox();
            this.chkAutoStartSendingFiles = new System.Windows.Forms.CheckBox();
            this._tmrRefresh = new System.Windows.Forms.Timer(this.components);
            this.imageList32 = new System.Windows.Forms.ImageList(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.lvItems)).BeginInit();
            this.contextMenu.SuspendLayout();
            this.pnlBottom.SuspendLayout();
            this.pnlTop.SuspendLayout();
            this.pnlSelectSecure.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.cmdSelectSecure)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dtSelect)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numDownloads)).BeginInit();
            this.tableContainer.SuspendLayout();
            this.pnlOptionsV3.SuspendLayout();
            this.SuspendLayout();
            // 
            // lvItems
            // 
            this.lvItems.AllowDrop = true;
            this.lvItems.ContextMenuStrip = this.contextMenu;
            resources.ApplyResources(this.lvItems, "lvItems");
            this.lvItems.ItemSettings.DefaultImage = global::SelveNor.WinUI.Skins.Properties.Resources.add2;
            this.lvItems.Name = "lvItems";
            this.lvItems.ShowGroups = false;
            this.lvItems.View = Infragistics.Win.UltraWinListView.UltraListViewStyle.List;
            this.lvItems.ViewSettingsList.ImageList = this.imageList16;
            this.lvItems.ViewSettingsList.ImageSize = new System.Drawing.Size(16, 16);
            this.lvItems.ViewSettingsList.MultiColumn = false;
            this.lvItems.MouseDown += new System.Windows.Forms.MouseEventHandler(this.lvItems_MouseDown);
            // 
            // contextMenu
            // 
            this.contextMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.openToolStripMenuItem,
            this.deleteToolStripMenuItem,
            this.toolStripSeparator,
            this.selectAllToolStripMenuItem});
            this.contextMenu.Name = "contextMenuStrip1";
            resources.ApplyResources(this.contextMenu, "contextMenu");
            this.contextMenu.Opening += new System.ComponentModel.CancelEventHandler(this.contextMenu_Opening);
            // 
            // openToolStripMenuItem
            // 
            this.openToolStripMenuItem.Name = "openToolStripMenuItem";
            resources.ApplyResources(this.openToolStripMenuItem, "openToolStripMenuItem");
            this.openToolStripMenuItem.Click += new System.EventHandler(this.openToolStripMenuItem_Click);
            // 
            // deleteToolStripMenuItem
            // 
            this.deleteToolStripMenuItem.Name = "deleteToolStripMenuItem";
            resources.ApplyResources(this.deleteToolStripMenuItem, "deleteToolStripMenuItem");
            this.deleteToolStripMenuItem.Click += new System.EventHandler(this.deleteToolStripMenuItem_Click);
            // 
            // toolStripSeparator
            // 
            this.toolStripSeparator.Name = "toolStripSeparator";
            resources.ApplyResources(this.toolStripSeparator, "toolStripSeparator");
            // 
            // selectAllToolStripMenuItem
            // 
            this.selectAllToolStripMenuItem.Name = "selectAllToolStripMenuItem";
            resources.ApplyResources(this.selectAllToolStripMenuItem, "selectAllToolStripMenuItem");
            this.selectAllToolStripMenuItem.Click += new System.EventHandler(this.selectAllToolStripMenuItem_Click);
            // 
            // imageList16
            // 
            this.imageList16.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList16.ImageStream")));
            this.imageList16.TransparentColor = System.Drawing.Color.Transparent;
            this.imageList16.Images.SetKeyName(0, "");
            this.imageList16.Images.SetKeyName(1, "");
            this.imageList16.Images.SetKeyName(2, "paperclip_delete.png");
            this.imageList16.Images.SetKeyName(3, "safe_delete.png");
            this.imageList16.Images.SetKeyName(4, "delete.png");
            this.imageList16.Images.SetKeyName(5, "paperclip_add.png");
            this.imageList16.Images.SetKeyName(6, "folder_add.png");
            this.imageList16.Images.SetKeyName(7, "mail_sealed.ico");
            this.imageList16.Images.SetKeyName(8, "cabinet_open.ico");
            // 
            // pnlBottom
            // 
            resources.ApplyResources(this.pnlBottom, "pnlBottom");
            this.pnlBottom.Controls.Add(this.pbCurrent, 1, 0);
            this.pnlBottom.Controls.Add(this.pbTotal, 4, 0);
            this.pnlBottom.Controls.Add(this.labelTotal, 3, 0);
            this.pnlBottom.Controls.Add(this.btnCancelUploadAll, 5, 0);
            this.pnlBottom.Controls.Add(this.btnCancelUpload, 2, 0);
            this.pnlBottom.Controls.Add(this.labelCurrent, 0, 0);
            this.pnlBottom.Name = "pnlBottom";
            // 
            // pbCurrent
            // 
            resources.ApplyResources(this.pbCurrent, "pbCurrent");
            this.pbCurrent.Name = "pbCurrent";
            // 
            // pbTotal
            // 
            resources.ApplyResources(this.pbTotal, "pbTotal");
            this.pbTotal.Name = "pbTotal";
            // 
            // labelTotal
            // 
            resources.ApplyResources(this.labelTotal, "labelTotal");
            this.labelTotal.Name = "labelTotal";
            // 
            // btnCancelUploadAll
            // 
            this.btnCancelUploadAll.FlatAppearance.BorderSize = 0;
            resources.ApplyResources(this.btnCancelUploadAll, "btnCancelUploadAll");
            this.btnCancelUploadAll.ImageList = this.imageList16;
            this.btnCancelUploadAll.Name = "btnCancelUploadAll";
            this.toolTip.SetToolTip(this.btnCancelUploadAll, resources.GetString("btnCancelUploadAll.ToolTip"));
            this.btnCancelUploadAll.UseVisualStyleBackColor = true;
            this.btnCancelUploadAll.Click += new System.EventHandler(this.btnCancelUploadAll_Click);
            // 
            // btnCancelUpload
            // 
            this.btnCancelUpload.FlatAppearance.BorderSize = 0;
            resources.ApplyResources(this.btnCancelUpload, "btnCancelUpload");
            this.btnCancelUpload.ImageList = this.imageList16;
            this.btnCancelUpload.Name = "btnCancelUpload";
            this.toolTip.SetToolTip(this.btnCancelUpload, resources.GetString("btnCancelUpload.ToolTip"));
            this.btnCancelUpload.UseVisualStyleBackColor = true;
            this.btnCancelUpload.Click += new System.EventHandler(this.btnCancelUpload_Click);
            // 
            // labelCurrent
            // 
            resources.ApplyResources(this.labelCurrent, "labelCurrent");
            this.labelCurrent.Name = "labelCurrent";
            // 
            // pnlTop
            // 
            resources.ApplyResources(this.pnlTop, "pnlTop");
            this.pnlTop.Controls.Add(this.SendBox);
            this.pnlTop.Controls.Add(this.SecureAttachbox);
            this.pnlTop.Controls.Add(this.SecureAttachFolderBox);
            this.pnlTop.Controls.Add(this.ResendFilesBox);
            this.pnlTop.Controls.Add(this.SecureSendBox);
            this.pnlTop.Controls.Add(this.labelAccessRestriction);
            this.pnlTop.Controls.Add(this.pnlSelectSecure);
            this.pnlTop.Controls.Add(this.labelExpire);
            this.pnlTop.Controls.Add(this.dtSelect);
            this.pnlTop.Controls.Add(this.lblDownloads);
            this.pnlTop.Controls.Add(this.numDownloads);
            this.pnlTop.Controls.Add(this.chkPrivateMessage);
            this.pnlTop.Controls.Add(this.btnOptions);
            this.pnlTop.Name = "pnlTop";
            this.pnlTop.Layout += new System.Windows.Forms.LayoutEventHandler(this.pnlTop_Layout);
            // 
            // SendBox
            // 
            resources.ApplyResources(this.SendBox, "SendBox");
            this.SendBox.ImageList = this.imageList16;
            this.SendBox.Name = "SendBox";
            // 
            // SecureAttachbox
            // 
            resources.ApplyResources(this.SecureAttachbox, "SecureAttachbox");
            this.SecureAttachbox.ImageList = this.imageList16;
            this.SecureAttachbox.Name = "SecureAttachbox";
            // 
            // SecureAttachFolderBox
            // 
            resources.ApplyResources(this.SecureAttachFolderBox, "SecureAttachFolderBox");
            this.SecureAttachFolderBox.ImageList = this.imageList16;
            this.SecureAttachFolderBox.Name = "SecureAttachFolderBox";
            // 
            // ResendFilesBox
            // 
            resources.ApplyResources(this.ResendFilesBox, "ResendFilesBox");
            this.ResendFilesBox.ImageList = this.imageList16;
            this.ResendFilesBox.Name = "ResendFilesBox";
            // 
            // SecureSendBox
            // 
            resources.ApplyResources(this.SecureSendBox, "SecureSendBox");
            this.SecureSendBox.Name = "SecureSendBox";
            // 
            // labelAccessRestriction
            // 
            resources.ApplyResources(this.labelAccessRestriction, "labelAccessRestriction");
            this.labelAccessRestriction.Name = "labelAccessRestriction";
            // 
            // pnlSelectSecure
            // 
            resources.ApplyResources(this.pnlSelectSecure, "pnlSelectSecure");
            this.pnlSelectSecure.Controls.Add(this.cmdSelectSecure);
            this.pnlSelectSecure.Name = "pnlSelectSecure";
            // 
            // cmdSelectSecure
            // 
            resources.ApplyResources(this.cmdSelectSecure, "cmdSelectSecure");
            this.cmdSelectSecure.DropDownListWidth = 320;
            this.cmdSelectSecure.DropDownStyle = Infragistics.Win.DropDownStyle.DropDownList;
            this.cmdSelectSecure.Name = "cmdSelectSecure";
            // 
            // labelExpire
            // 
            resources.ApplyResources(this.labelExpire, "labelExpire");
            this.labelExpire.Name = "labelExpire";
            // 
            // dtSelect
            // 
            resources.ApplyResources(this.dtSelect, "dtSelect");
            this.dtSelect.DateTime = new System.DateTime(2013, 11, 21, 0, 0, 0, 0);
            this.dtSelect.Name = "dtSelect";
            this.dtSelect.Value = new System.DateTime(2013, 11, 21, 0, 0, 0, 0);
            // 
            // lblDownloads
            // 
            resources.ApplyResources(this.lblDownloads, "lblDownloads");
            this.lblDownloads.Name = "lblDownloads";
            // 
            // numDownloads
            // 
            appearance1.ImageHAlign = Infragistics.Win.HAlign.Center;
            this.numDownloads.Appearance = appearance1;
            this.numDownloads.FormatString = "#";
            resources.ApplyResources(this.numDownloads, "numDownloads");
            this.numDownloads.MaskClipMode = Infragistics.Win.UltraWinMaskedEdit.MaskMode.Raw;
            this.numDownloads.MaskDisplayMode = Infragistics.Win.UltraWinMaskedEdit.MaskMode.Raw;
            this.numDownloads.MaskInput = "nnnnnnnnn";
            this.numDownloads.MinValue = 0;
            this.numDownloads.Name = "numDownloads";
            this.numDownloads.Nullable = true;
            this.numDownloads.PromptChar = ' ';
            // 
            // chkPrivateMessage
            // 
            resources.ApplyResources(this.chkPrivateMessage, "chkPrivateMessage");
            this.chkPrivateMessage.Name = "chkPrivateMessage";
            this.chkPrivateMessage.UseVisualStyleBackColor = true;
            // 
            // btnOptions
            // 
            appearance2.Image = 1;
            appearance2.ImageBackgroundStyle = Infragistics.Win.ImageBackgroundStyle.Centered;
            appearance2.ImageHAlign = Infragistics.Win.HAlign.Center;
            appearance2.ImageVAlign = Infragistics.Win.VAlign.Middle;
            this.btnOptions.Appearance = appearance2;
            this.btnOptions.ButtonStyle = Infragistics.Win.UIElementButtonStyle.FlatBorderless;
            this.btnOptions.ImageList = this.imageList16;
            this.btnOptions.ImageSize = new System.Drawing.Size(11, 11);
            resources.ApplyResources(this.btnOptions, "btnOptions");
            this.btnOptions.Name = "btnOptions";
            this.toolTip.SetToolTip(this.btnOptions, resources.GetString("btnOptions.ToolTip"));
            this.btnOptions.SizeChanged += new System.EventHandler(this.btnOptions_SizeChanged);
            // 
            // btnClosePanel
            // 
            resources.ApplyResources(this.btnClosePanel, "btnClosePanel");
            this.btnClosePanel.FlatAppearance.BorderSize = 0;
            this.btnClosePanel.ImageList = this.imageList16;
            this.btnClosePanel.Name = "btnClosePanel";
            this.toolTip.SetToolTip(this.btnClosePanel, resources.GetString("btnClosePanel.ToolTip"));
            this.btnClosePanel.UseVisualStyleBackColor = true;
            // 
            // tableContainer
            // 
            resources.ApplyResources(this.tableContainer, "tableContainer");
            this.tableContainer.Controls.Add(this.lvItems, 0, 2);
            this.tableContainer.Controls.Add(this.pnlBottom, 0, 3);
            this.tableContainer.Controls.Add(this.pnlTop, 0, 0);
            this.tableContainer.Controls.Add(this.pnlOptionsV3, 0, 1);
            this.tableContainer.Name = "tableContainer";
            // 
            // pnlOptionsV3
            // 
            this.pnlOptionsV3.Controls.Add(this.chkCreateZipArchive);
            this.pnlOptionsV3.Controls.Add(this.chkAutoStartSendingFiles);
            resources.ApplyResources(this.pnlOptionsV3, "pnlOptionsV3");
            this.pnlOptionsV3.Name = "pnlOptionsV3";
            // 
            // chkCreateZipArchive
            // 
            resources.ApplyResources(this.chkCreateZipArchive, "chkCreateZipArchive");
            this.chkCreateZipArchive.Name = "chkCreateZipArchive";
            this.chkCreateZipArchive.UseVisualStyleBackColor = true;
            // 
            // chkAutoStartSendingFiles
            // 
            resources.ApplyResources(this.chkAutoStartSendingFiles, "chkAutoStartSendingFiles");
            this.chkAutoStartSendingFiles.Checked = true;
            this.chkAutoStartSendingFiles.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkAutoStartSendingFiles.Name = "chkAutoStartSendingFiles";
            this.chkAutoStartSendingFiles.UseVisualStyleBackColor = true;
            // 
            // _tmrRefresh
            // 
            this._tmrRefresh.Interval = 1000;
            // 
            // imageList32
            // 
            this.imageList32.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList32.ImageStream")));
            this.imageList32.TransparentColor = System.Drawing.Color.Transparent;
            this.imageList32.Images.SetKeyName(0, "");
            this.imageList32.Images.SetKeyName(1, "paperclip_delete.ico");
            // 
            // ProgressControlSkin
            // 
            this.AllowDrop = true;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.Controls.Add(this.tableContainer);
            this.Controls.Add(this.btnClosePanel);
            this.Name = "ProgressControlSkin";
            this.VisibleChanged += new System.EventHandler(this.ProgressControlSkin_VisibleChanged);
            ((System.ComponentModel.ISupportInitialize)(this.lvItems)).EndInit();
            this.contextMenu.ResumeLayout(false);
            this.pnlBottom.ResumeLayout(false);
            this.pnlBottom.PerformLayout();
            this.pnlTop.ResumeLayout(false);
            this.pnlTop.PerformLayout();
            this.pnlSelectSecure.ResumeLayout(false);
            this.pnlSelectSecure.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.cmdSelectSecure)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dtSelect)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numDownloads)).EndInit();
            this.tableContainer.ResumeLayout(false);
            this.tableContainer.PerformLayout();
            this.pnlOptionsV3.ResumeLayout(false);
            this.pnlOptionsV3.PerformLayout();
            this.ResumeLayout(false);

        }
        #endregion
        /// <summary>
        /// Forwards the click as the ProgressPanelDoHide event; it does not change any visibility
        /// itself.
        /// </summary>
        private void btnCollapseUploadProgress_Click(object sender, EventArgs e) {
            FireEvent(evtKey_ProgressPanelDoHide);
        }
        #endregion

        #region Control event handlers
        /// <summary>
        /// The cancel buttons only raise events; acting on them is up to the handlers of
        /// DoCancelCurrent and DoCancelAll.
        /// </summary>
        private void btnCancelUpload_Click(object sender, EventArgs e) {
            this.FireEvent(evtKey_DoCancelCurrent);
        }
        private void btnCancelUploadAll_Click(object sender, EventArgs e) {
            this.FireEvent(evtKey_DoCancelAll);
        }
        #endregion

        /// <summary>
        /// Delegates to the list wrapper, so selecting everything goes through the same object that
        /// ItemsSelector returns.
        /// </summary>
        private void selectAllToolStripMenuItem_Click(object sender, EventArgs e) {
            this.ItemsSelectorSkin.SelectAll();
        }

        /// <summary>
        /// Open and Delete only raise DoOpen and DoDelete. contextMenu_Opening decides whether
        /// these items are enabled before the menu shows.
        /// </summary>
        private void openToolStripMenuItem_Click(object sender, EventArgs e) {
            this.FireEvent(evtKey_DoOpen);
        }

        private void deleteToolStripMenuItem_Click(object sender, EventArgs e) {
            this.FireEvent(evtKey_DoDelete);
        }

        #region IProgressControlSkin Member
        /// <summary>
        /// Public counterparts of the wrappers. ExpirationCount also has an explicit implementation
        /// above, and both return the same field.
        /// </summary>
        public ISkinListSelector SecurityModeSelector { get { return SecurityModeSelectorSkin; } }
        public ISkinOptionSelector AutoStartSend { get { return AutoStartSendSkin; } }
        public ISkinOptionSelector PrivateMessageBox { get { return PrivateMessageSkin; } }
        public ISkinOptionSelector ZipFile { get { return ZipFileSkin; } }
        public ISkinDateValueSelector ExpirationDate { get { return ExpirationDateSkin; } }
        public ISkinIntValueEditor ExpirationCount { get { return ExpirationCountSkin; } }
        public ISkinMultipleSelector ItemsSelector { get { return ItemsSelectorSkin; } }
        public event EventHandler DoOpen { add { events.AddHandler(evtKey_DoOpen, value); } remove { events.RemoveHandler(evtKey_DoOpen, value); } }
        public event EventHandler DoDelete { add { events.AddHandler(evtKey_DoDelete, value); } remove { events.RemoveHandler(evtKey_DoDelete, value); } }
        public ISkinProgressIndicator ProgressCurrent { get { return ProgressCurrentSkin; } }
        public ISkinProgressIndicator ProgressTotal { get { return ProgressTotalSkin; } }
        /// <summary>
        /// Reads the checkbox's Visible property, which is false whenever the checkbox or any
        /// parent is hidden.
        /// </summary>
        public bool PrivateMessageBoxVisible {
            get {
                return this.chkPrivateMessage.Visible;
            }
        }
        /// <summary>
        /// Replaces the tool tip of SecureAttachbox. A later ReapplyUiResources call sets it back
        /// through SetCaptionAndTooltip.
        /// </summary>
        public void SetAttachTooltip(string message) {
            this.toolTip.SetToolTip(this.SecureAttachbox, message);
        }
        /// <summary>
        /// Writes labelTotal directly. UpdateWidth has made its column auto-size, so the column
        /// widens to fit longer text.
        /// </summary>
        public void SetProgressTotal(string message) {
            this.labelTotal.Text = message;
        }
        #endregion

        /// <summary>
        /// Static keys shared by all instances. Each instance keeps its handlers apart in its own
        /// events list, and only reference identity tells the keys apart.
        /// </summary>
        private static object evtKey_ProgressPanelDoHide = new object();
        private static object evtKey_DoCancelCurrent = new object();
        private static object evtKey_DoCancelAll = new object();
        private static object evtKey_DoOpen = new object();
        private static object evtKey_DoDelete = new object();

        #region IProgressControlSkin Member


        protected override void SetVisibleCore(bool value) {
            base.SetVisibleCore(value);

        }
        #endregion

        /// <summary>
        /// Fixed height that CalculateDesiredHeight adds for the list in place of the list's own
        /// height.
        /// </summary>
        const int panel2HeightOrg = 94;

        #region IProgressControlSkin Member


        /// <summary>
        /// Sets visibility as a side effect and returns the summed height of the shown parts:
        /// pnlTop's current height when the navigation pane is shown, plus 94 for the list. With
        /// pnlTop 30 high and both flags true the result is 124, and with both false it is 0.
        /// pnlOptionsV3 and pnlBottom are not counted, and pnlTop's height is added even if
        /// HideEmptyTopPanel later hides it.
        /// </summary>
        public int CalculateDesiredHeight(bool showNavigationPane, bool showList) {
            int height = 0;
            if (showNavigationPane) {
                this.pnlTop.Visible = true;
                height += this.pnlTop.Height;
            } else {
                this.pnlTop.Visible = false;
            }

            if (showList) {
                this.lvItems.Visible = true;
                height += panel2HeightOrg;
            } else {
                this.lvItems.Visible = false;
            }

            return height;
        }
        #endregion

        /// <summary>
        /// Reapplies localized resources to each control, then overrides several label texts and
        /// button captions with ButtonCaptions values, so those strings replace what the resource
        /// file set. The control itself is applied last via "$this", and AfterApplyingUiResources
        /// runs inside the using block to realign the layout. Called from the constructor, and
        /// being public it can be called again later.
        /// </summary>
        public void ReapplyUiResources() {

            using (var controlLocalizationHelper = WindowsFormUtilities.Localize(this, typeof(Properties.Resources))) {
                var localizationManager = controlLocalizationHelper.ControlLocalization;


                // First add all the other tooltip providers -- as soon as we use ApplyResources() for a tooltip provider
                // we should have added all the other providers to it already since adding them will add
                // all existing tooltips with a default value. We need to do this here because otherwise the tooltips
                // wouldn't be localized.
                localizationManager.SetPropertyProviders(this.toolTip);


                localizationManager.ApplyResources(tableContainer, "tableContainer");
                localizationManager.ApplyResources(lvItems, "lvItems");
                localizationManager.ApplyResources(contextMenu, "contextMenu");
                localizationManager.ApplyResources(openToolStripMenuItem, "openToolStripMenuItem");
                localizationManager.ApplyResources(deleteToolStripMenuItem, "deleteToolStripMenuItem");
                localizationManager.ApplyResources(toolStripSeparator, "toolStripSeparator");
                localizationManager.ApplyResources(selectAllToolStripMenuItem, "selectAllToolStripMenuItem");
                localizationManager.ApplyResources(pnlOptionsV3, "pnlOptionsV3");
                localizationManager.ApplyResources(chkCreateZipArchive, "chkCreateZipArchive");
                localizationManager.ApplyResources(chkAutoStartSendingFiles, "chkAutoStartSendingFiles");
                localizationManager.ApplyResources(pnlBottom, "pnlBottom");
                localizationManager.ApplyResources(labelCurrent, "labelCurrent");
                localizationManager.ApplyResources(pbCurrent, "pbCurrent");
                localizationManager.ApplyResources(pbTotal, "pbTotal");
                localizationManager.ApplyResources(labelTotal, "labelTotal");
                localizationManager.ApplyResources(btnCancelUploadAll, "btnCancelUploadAll");
                localizationManager.ApplyResources(btnCancelUpload, "btnCancelUpload");
                localizationManager.ApplyResources(SecureSendBox, "SecureSendBox");
                localizationManager.ApplyResources(pnlSelectSecure, "pnlSelectSecure");
                localizationManager.ApplyResources(cmdSelectSecure, "cmdSelectSecure");
                localizationManager.ApplyResources(pnlTop, "pnlTop");

                // Tool tips are read by key from the localization manager and set after the
                // matching ApplyResources calls.
                this.toolTip.SetToolTip(this.cmdSelectSecure, localizationManager.GetString("cmdSelectSecure.ToolTip"));
                localizationManager.ApplyResources(dtSelect, "dtSelect");
                localizationManager.ApplyResources(lblDownloads, "lblDownloads");
                localizationManager.ApplyResources(numDownloads, "numDownloads");

                this.toolTip.SetToolTip(this.btnCancelUploadAll, localizationManager.GetString("btnCancelUploadAll.ToolTip"));
                this.toolTip.SetToolTip(this.btnCancelUpload, localizationManager.GetString("btnCancelUpload.ToolTip"));
                localizationManager.ApplyResources(SendBox, "SendBox");
                localizationManager.ApplyResources(SecureAttachbox, "SecureAttachbox");
                localizationManager.ApplyResources(SecureAttachFolderBox, "SecureAttachFolderBox");
                localizationManager.ApplyResources(ResendFilesBox, "ResendFilesBox");
                localizationManager.ApplyResources(btnOptions, "btnOptions");
                localizationManager.ApplyResources(chkPrivateMessage, "chkPrivateMessage");
                this.toolTip.SetToolTip(this.btnOptions, localizationManager.GetString("btnOptions.ToolTip"));
                localizationManager.ApplyResources(btnClosePanel, "btnClosePanel");
                this.toolTip.SetToolTip(this.btnClosePanel, localizationManager.GetString("btnClosePanel.ToolTip"));
                localizationManager.ApplyResources(labelExpire, "labelExpire");
                localizationManager.ApplyResources(labelAccessRestriction, "labelAccessRestriction");
                // These assignments follow the ApplyResources calls for the same labels, so
                // ButtonCaptions text replaces whatever the resources set.
                lblDownloads.Text = ButtonCaptions.LabelNumberOfDownloadsShort;
                labelExpire.Text = ButtonCaptions.LabelFilesExpire;
                labelAccessRestriction.Text = ButtonCaptions.LabelAccessRestriction;
                // Sets the caption and combined tool tip for four buttons. SendBox gets only a
                // caption here.
                SetCaptionAndTooltip(SecureSendBox, ButtonCaptions.SecureSendCaption, ButtonCaptions.SecureSendScreenTip, ButtonCaptions.SecureAttachSuperTip);
                SetCaptionAndTooltip(ResendFilesBox, ButtonCaptions.ResendFilesCaption, ButtonCaptions.ResendFilesScreenTip, ButtonCaptions.ResendFilesSuperTip);
                SetCaptionAndTooltip(SecureAttachFolderBox, ButtonCaptions.AttachFolderCaption, ButtonCaptions.AttachFolderScreenTip, ButtonCaptions.AttachFolderSuperTip);
                SetCaptionAndTooltip(SecureAttachbox, ButtonCaptions.SecureAttachCaption, ButtonCaptions.SecureAttachScreenTip, ButtonCaptions.SecureAttachSuperTip);
                this.SendBox.Text = ButtonCaptions.ButtonSendCaption;

                // Applying "$this" comes last among the resource calls, and
                // AfterApplyingUiResources follows it so the alignment works on the final values.
                localizationManager.ApplyResources(this, "$this");
                AfterApplyingUiResources();
            }
        }
        /// <summary>
        /// The super tip is appended after a blank line only when it is non-empty and differs from
        /// the tool tip. For example, "Attach" and "Adds files" give "Attach", a blank line, then
        /// "Adds files", while two equal strings give just one copy.
        /// </summary>
        private void SetCaptionAndTooltip(Control control, string caption, string tooltip, string superTip) {

            control.Text = caption;
            string tooltiptext = tooltip;
            if (!string.IsNullOrEmpty(superTip) && superTip != tooltip) {
                tooltiptext += Environment.NewLine + Environment.NewLine + superTip;
            }
            toolTip.SetToolTip(control, tooltiptext);
        }

        /// <summary>
        /// When at most one item is selected and the active item exists but is not selected, the
        /// selection moves to that item, so the menu acts on the item under the last click. A
        /// larger multi-selection is kept as is.
        /// </summary>
        private void contextMenu_Opening(object sender, CancelEventArgs e) {
            var activeItem = lvItems.ActiveItem;
            if (lvItems.SelectedItems.Count <= 1 && activeItem != null && !activeItem.IsSelected) {
                lvItems.SelectedItems.Clear();
                lvItems.SelectedItems.Add(activeItem);
            }
            // Delete and Open are each enabled when something is selected and either no selected
            // item is an IProgressControlSourceItem or at least one such item allows the action.
            // For example, two source items with only one having CanBeDeleted true still enable
            // Delete, and a selection holding no source items enables both.
            var selectedItems = this.ItemsSelectorSkin.GetSelectedItems();
            deleteToolStripMenuItem.Enabled = selectedItems.Length > 0 && (
                !selectedItems.OfType<IProgressControlSourceItem>().Any() ||
                selectedItems.OfType<IProgressControlSourceItem>().Any((i) => i.CanBeDeleted));
            openToolStripMenuItem.Enabled = selectedItems.Length > 0 && (
                !selectedItems.OfType<IProgressControlSourceItem>().Any() ||
                selectedItems.OfType<IProgressControlSourceItem>().Any((i) => i.CanBeOpened));
        }

        /// <summary>
        /// A left or right press makes whatever ItemFromPoint returns for the pointer position the
        /// active item, which contextMenu_Opening then reads. Other buttons leave the active item
        /// alone.
        /// </summary>
        private void lvItems_MouseDown(object sender, MouseEventArgs e) {
            if ((e.Button & (MouseButtons.Left | MouseButtons.Right)) != 0) {
                lvItems.ActiveItem = lvItems.ItemFromPoint(e.Location);
            }
        }

        /// <summary>
        /// Every layout of pnlTop re-checks whether it still has anything worth showing.
        /// </summary>
        private void pnlTop_Layout(object sender, LayoutEventArgs e) {
            this.HideEmptyTopPanel();
        }
        /// <summary>
        /// Hides pnlTop only when it is visible and all eight listed controls are hidden; labels,
        /// the checkbox and btnOptions are not checked. This method never makes pnlTop visible
        /// again; CalculateDesiredHeight does that.
        /// </summary>
        private void HideEmptyTopPanel() {
            if (this.pnlTop.Visible &&
                !this.SendBox.Visible &&
                !this.SecureAttachbox.Visible &&
                !this.SecureAttachFolderBox.Visible &&
                !this.ResendFilesBox.Visible &&
                !this.SecureSendBox.Visible &&
                !this.cmdSelectSecure.Visible &&
                !this.dtSelect.Visible &&
                !this.numDownloads.Visible) {
                this.pnlTop.Visible = false;
            }
        }
        private void ProgressControlSkin_VisibleChanged(object sender, EventArgs e) {
        }

        private void pnlTopContainer_Paint(object sender, PaintEventArgs e) {

        }

        private void btnOptions_SizeChanged(object sender, EventArgs e) {
        }
    }
}
