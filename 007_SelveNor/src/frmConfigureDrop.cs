/*
 * Lets the user review the files found under dropped paths and choose which to upload. Create
 * starts bgLookForFiles, whose DoWork walks each path on a worker thread through one CollectLogic,
 * reporting snapshots of every file collected so far. ProgressChanged then adds only the items not
 * yet listed, keyed by upper-cased full path: extension-blocked files go unchecked into the
 * disabled group, the rest go checked into the upload group. OK stays disabled until the scan ends
 * and a checked upload item exists; it then passes those paths and sessionInfo to
 * frmViewOperations.UploadAttachments, and closing the form cancels the scan.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using System.ComponentModel;
using SelveNor.Localization;
using SelveNor.Wcf;
using SelveNor.WinUI;

namespace SelveNor
{
    public class frmConfigureDrop : System.Windows.Forms.Form
    {
        public frmConfigureDrop()
        {
            // Must run first, since every later step touches the controls it creates.
            InitializeComponent();

            FormUtils.FixDpi(this);

            ReapplyUiResources();
        }

        /// <summary>
        /// Reapplies localized text to each control, column and list view group by its resource
        /// key; the groups are looked up by the names the designer gives them.
        /// </summary>
        public void ReapplyUiResources()
        {
            using (ControlLocalizationHelper loc = AgentUtils.Localize(this))
            {
                ILocalization localization = loc.ControlLocalization;

                localization.ApplyResources(panelFooter, "panelFooter");
                localization.ApplyResources(lblChecked, "lblChecked");
                localization.ApplyResources(lblDiscovered, "lblDiscovered");
                localization.ApplyResources(lblCheckedItems, "lblCheckedItems");
                localization.ApplyResources(lblDiscoveredItems, "lblDiscoveredItems");
                localization.ApplyResources(btnCancel, "btnCancel", ButtonCaptions.ButtonCancelCaption);
                localization.ApplyResources(btnOK, "btnOK", ButtonCaptions.ButtonOkCaption);
                localization.ApplyResources(chkZIP, "chkZIP");
                localization.ApplyResources(listView, "listView");
                localization.ApplyResources(listView.Groups["lgUpload"], "lgUpload");
                localization.ApplyResources(listView.Groups["lgDisabled"], "lgDisabled");
                localization.ApplyResources(columnHeaderFileName, "columnHeaderFileName");
                localization.ApplyResources(columnHeaderLastModified, "columnHeaderLastModified");
                localization.ApplyResources(columnHeaderFileSize, "columnHeaderFileSize");
                localization.ApplyResources(this, "$this");
            }
        }

        /// <summary>
        /// Runs on the UI thread once DoWork returns, so IsBusy is false by then and the OK button
        /// can be enabled; any exception is traced, not propagated.
        /// </summary>
        private void bgLookForFiles_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                EnableOkButton();
            }
            catch (Exception e2)
            {
                Utils.Trace(e2);
            }
        }

        /// <summary>
        /// The completion event can arrive after the form is closed and disposed, hence the
        /// IsDisposed check. Only the first element of GetFiles(true) is requested, so one checked
        /// upload item is enough to enable OK without counting the rest.
        /// </summary>
        private void EnableOkButton()
        {
            if (!IsDisposed)
            {
                bool enabled = !bgLookForFiles.IsBusy;
                if (enabled)
                {
                    if (!GetFiles(true).GetEnumerator().MoveNext())
                    {
                        enabled = false;
                    }
                }

                btnOK.Enabled = enabled;
            }
        }

        /// <summary>
        /// Returns null for a null or empty array; otherwise returns an unshown dialog whose scan
        /// is already running, so items appear while the caller shows it.
        /// </summary>
        public static frmConfigureDrop Create(string[] files, SessionInfo sessionInfo)
        {
            if (files != null && files.Length > 0)
            {
                frmConfigureDrop dlg = new frmConfigureDrop();
                dlg.sessionInfo = sessionInfo;
                dlg.bgLookForFiles.RunWorkerAsync(files);
                return dlg;
            }

            return null;
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Only requests cancellation; CollectLogic notices it between files and directories, and
        /// any exception here is ignored so closing always completes.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            try
            {
                if (bgLookForFiles.IsBusy)
                {
                    bgLookForFiles.CancelAsync();
                }
            }
            catch { }
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Display and size data captured once while scanning. Being a struct, each array that
        /// ReportProgress sends holds its own copies, not references into the worker's list.
        /// </summary>
        [Serializable]
        private struct ItemInfo
        {
            private readonly string name;
            public readonly string FilePath;
            public readonly long FileLen;
            public DateTime LastEditDate;

            /// <summary>
            /// Reading Length throws if the file has vanished; that IOException is caught by
            /// CollectLogic.Add, which then skips the file.
            /// </summary>
            public ItemInfo(FileInfo fi)
            {
                FileLen = fi.Length;
                FilePath = fi.FullName;
                name = Utils.Format(FormatString.FileNameAndFolder, fi.Name, fi.DirectoryName);
                LastEditDate = fi.LastWriteTime;
            }

            public override string ToString()
            {
                return name;
            }
        }


        /// <summary>
        /// Gathers files on the worker thread. One instance serves all dropped paths, so duplicate
        /// detection and the file limit apply across the whole drop.
        /// </summary>
        private class CollectLogic
        {
            /// <summary>
            /// Must be set before Run; it supplies both ReportProgress and CancellationPending.
            /// </summary>
            public BackgroundWorker BgWorker;

            /// <summary>
            /// Starts at the creation time, so the first file added triggers an immediate report.
            /// </summary>
            private DateTime _dtReportNext = DateTime.Now;
            private readonly List<ItemInfo> _allFiles = new List<ItemInfo>();
            /// <summary>
            /// Upper-cased paths parallel to _allFiles, used only to detect the same file seen
            /// twice.
            /// </summary>
            private readonly List<string> _allFilesKey = new List<string>();

            /// <summary>
            /// True once the collected count reaches AgentMaxFilesToDrop or cancellation is
            /// requested. Run adds a plain file path without checking it, so with a limit of 100
            /// and 100 files already collected, a dropped file still makes 101.
            /// </summary>
            private bool Cancel => this._allFiles.Count >= MigrationUtils.Instance.CurrentSettings.AgentMaxFilesToDrop || BgWorker.CancellationPending;

            /// <summary>
            /// Tries the path as a file first, then as a directory; if neither exists nothing is
            /// added. The final report always runs, so files added after the last throttled report
            /// still reach the list.
            /// </summary>
            public void Run(string path)
            {

                FileInfo fiPath = new FileInfo(path);
                if (fiPath.Exists)
                {
                    this.Add(fiPath);
                }
                else
                {
                    DirectoryInfo di = new DirectoryInfo(path);
                    if (di.Exists)
                    {
                        this.Collect(di);
                    }
                }
                ReportProgress();

            }

            private void ReportProgress()
            {
                // Sends the whole list so far, not only the new files; the UI side skips items it
                // already shows. The percentage is always 0.
                this.BgWorker.ReportProgress(0, _allFiles.ToArray());
            }


            private void Add(FileInfo fi)
            {
                try
                {
                    // Upper-casing makes paths differing only by case count once, and matches the
                    // key ProgressChanged uses.
                    string path = fi.FullName.ToUpperInvariant();
                    if (!this._allFilesKey.Contains(path))
                    {
                        this._allFilesKey.Add(path);
                        _allFiles.Add(new ItemInfo(fi));

                        // Reports at most about once per second: a file at 0.0 s reports and sets
                        // the next time to 1.0 s, files at 0.3 s and 0.7 s do not, and one at 1.2
                        // s does.
                        if (DateTime.Now > _dtReportNext)
                        {
                            _dtReportNext = DateTime.Now.AddSeconds(1);
                            ReportProgress();
                        }
                    }
                }
                catch (UnauthorizedAccessException) { }
                catch (IOException) { }
            }

            /// <summary>
            /// Depth first: this directory's files, then each subdirectory. A failure listing files
            /// still lets the subdirectories be walked, while a failure listing subdirectories ends
            /// this branch. Within the subdirectory loop the limit is enforced by each recursive
            /// call's entry check.
            /// </summary>
            private void Collect(DirectoryInfo di)
            {
                if (Cancel)
                {
                    return;
                }

                try
                {
                    foreach (FileInfo fi in di.GetFiles())
                    {
                        if (Cancel)
                        {
                            return;
                        }

                        this.Add(fi);
                    }
                }
                catch (UnauthorizedAccessException) { }
                catch (IOException) { }

                try
                {
                    foreach (DirectoryInfo d2 in di.GetDirectories())
                    {
                        this.Collect(d2);
                    }
                }
                catch (UnauthorizedAccessException) { }
                catch (IOException) { }

            }
        }

        /// <summary>
        /// A null argument does nothing. Cancellation is checked between dropped paths, and
        /// e.Cancel is never set, so RunWorkerCompleted sees a normal finish.
        /// </summary>
        private void bgLookForFiles_DoWork(object sender, DoWorkEventArgs e)
        {
            string[] filesAndFolders = (string[]) e.Argument;
            if (filesAndFolders != null)
            {
                CollectLogic logic = new CollectLogic();
                logic.BgWorker = this.bgLookForFiles;
                foreach (string item in filesAndFolders)
                {
                    if (this.bgLookForFiles.CancellationPending)
                    {
                        break;
                    }

                    logic.Run(item);
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread for each snapshot. Since snapshots repeat earlier files, only
        /// paths not yet present as an item Name become new items.
        /// </summary>
        private void bgLookForFiles_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            ItemInfo[] list = (ItemInfo[]) e.UserState;

            // Bygg en Hash-lista av nya ListViewItems
            Dictionary<string, ListViewItem> newLvItems = new Dictionary<string, ListViewItem>();

            foreach (ItemInfo info in list)
            {
                string path = info.FilePath.ToUpperInvariant();

                // Lägg endast till nya filer/mappar
                if (!this.listView.Items.ContainsKey(path))
                {
                    ListViewItem lvItem = new ListViewItem();
                    lvItem.Name = path;
                    lvItem.Tag = info;
                    lvItem.Text = info.ToString();
                    // "g" gives the short date and short time in the current culture.
                    lvItem.SubItems.Add(info.LastEditDate.ToString("g", CultureInfo.CurrentCulture));
                    lvItem.SubItems.Add(Utils.BytesToString(info.FileLen, 1, 1));
                    lvItem.ToolTipText = info.FilePath;

                    newLvItems.Add(path, lvItem);
                }
            }

            // Starts with every new key; blocked keys are removed below and the remainder go to
            // the upload group.
            List<string> uploadAll = new List<string>(newLvItems.Keys);
            ListViewGroup lvDisabledGroup = this.listView.Groups["lgDisabled"];
            ListViewGroup lvUploadGroup = this.listView.Groups["lgUpload"];

            bool hasAdded = false;
            bool hasDisabled = false;

            // While set, UpdateTotals(bool) does nothing, so the labels are recomputed once after
            // the batch rather than once per added item.
            isLoading = true;

            // Each returned name is used as a key into newLvItems, so it has to be one of the keys
            // passed in.
            foreach (string fileName in MigrationUtils.Instance.CurrentSettings.BlockedByExtension(newLvItems.Keys))
            {
                ListViewItem lvItem = newLvItems[fileName];
                uploadAll.Remove(fileName);

                // Blocked files start unchecked; listView1_ItemCheck keeps them that way if the
                // user clicks them.
                lvItem.Checked = false;
                lvItem.Group = lvDisabledGroup;

                this.listView.Items.Add(lvItem);

                hasDisabled = true;
            }

            foreach (string fileName in uploadAll)
            {
                ListViewItem lvItem = newLvItems[fileName];
                lvItem.Checked = true;
                lvItem.Group = lvUploadGroup;

                this.listView.Items.Add(lvItem);
                hasAdded = true;
            }

            isLoading = false;

            // The checked total changes only when upload items were added; the discovered total
            // changes whenever any item was added. A batch of only blocked files therefore updates
            // just the discovered label.
            if (hasAdded)
            {
                UpdateTotals(true);
            }

            if (hasAdded || hasDisabled)
            {
                UpdateTotals(false);
            }
        }

        // Lista med filer som ska laddas upp
        private IEnumerable<ItemInfo> GetFiles(bool checkedOnly)
        {
            // With checkedOnly, yields checked items that are in the upload group; otherwise
            // yields every item, blocked ones included. The iterator reads the list view lazily on
            // each enumeration, so it must be enumerated on the UI thread.
            if (checkedOnly)
            {
                foreach (ListViewItem lvItem in this.listView.CheckedItems)
                {
                    if (frmConfigureDrop.OkToUpload(lvItem))
                    {
                        yield return (ItemInfo) lvItem.Tag;
                    }
                }
            }
            else
            {
                foreach (ListViewItem lvItem in this.listView.Items)
                {
                    yield return (ItemInfo) lvItem.Tag;
                }
            }
        }

        /// <summary>
        /// An item with no group counts as not uploadable.
        /// </summary>
        private static bool OkToUpload(ListViewItem lvItem)
        {
            return lvItem.Group != null && lvItem.Group.Name == "lgUpload";
        }

        /// <summary>
        /// With nothing to upload the click does nothing and the dialog stays open.
        /// </summary>
        private void btnOK_Click(object sender, EventArgs e)
        {
            List<ItemInfo> files = new List<ItemInfo>(GetFiles(true));

            if (files.Count > 0)
            {
                frmViewOperations.UploadAttachments(files.ConvertAll(a => a.FilePath).ToArray(), this.sessionInfo);

                this.DialogResult = DialogResult.OK;
                this.Close();
            }
        }

        /// <summary>
        /// ItemCheck fires before the state changes, so overriding NewValue stops any item outside
        /// the upload group from being checked.
        /// </summary>
        private void listView1_ItemCheck(object sender, ItemCheckEventArgs e)
        {
            if (!frmConfigureDrop.OkToUpload(this.listView.Items[e.Index]))
            {
                e.NewValue = CheckState.Unchecked;
            }
        }

        /// <summary>
        /// Counts the files and sums their lengths, then fills the "FilesAndSizeFound" resource
        /// text with the count and the formatted size.
        /// </summary>
        private static void UpdateTotals(Label lbl, IEnumerable<ItemInfo> files)
        {
            long bytes = 0;
            int n = 0;

            foreach (ItemInfo info in files)
            {
                bytes += info.FileLen;
                n++;
            }

            lbl.Text = Utils.Format(AgentUtils.GetResourceString("FilesAndSizeFound"), n, Utils.BytesToString(bytes, 1, 1));
        }

        /// <summary>
        /// True selects the checked label and checked upload items; false selects the discovered
        /// label and all items.
        /// </summary>
        private void UpdateTotals(bool checkedOnly)
        {
            if (!this.isLoading)
            {
                UpdateTotals(checkedOnly ? this.lblCheckedItems : this.lblDiscoveredItems, GetFiles(checkedOnly));
            }
        }

        /// <summary>
        /// Fires after the state change, so the checked total and OK state reflect the new value.
        /// </summary>
        private void listView1_ItemChecked(object sender, ItemCheckedEventArgs e)
        {
            UpdateTotals(true);
            EnableOkButton();
        }

        private void chkZIP_CheckedChanged(object sender, EventArgs e)
        {
            // Written as soon as the box changes, not when OK is pressed.
            sessionInfo.ZipFiles = this.chkZIP.Checked;
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }

        /// <summary>
        /// OwnerDraw is on; upload items draw normally, while other items get focus rectangle,
        /// background and text only, so no check box is drawn for them.
        /// </summary>
        private void listView1_DrawItem(object sender, DrawListViewItemEventArgs e)
        {
            if (frmConfigureDrop.OkToUpload(e.Item))
            {
                e.DrawDefault = true;
            }
            else
            {
                e.DrawFocusRectangle();
                e.DrawBackground();
                e.DrawText();
            }
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmConfigureDrop));
            this.panelFooter = new System.Windows.Forms.Panel();
            this.lblChecked = new System.Windows.Forms.Label();
            this.lblDiscovered = new System.Windows.Forms.Label();
            this.lblCheckedItems = new System.Windows.Forms.Label();
            this.lblDiscoveredItems = new System.Windows.Forms.Label();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnOK = new System.Windows.Forms.Button();
            this.chkZIP = new System.Windows.Forms.CheckBox();
            this.listView = new System.Windows.Forms.ListView();
            this.columnHeaderFileName = new System.Windows.Forms.ColumnHeader();
            this.columnHeaderLastModified = new System.Windows.Forms.ColumnHeader();
            this.columnHeaderFileSize = new System.Windows.Forms.ColumnHeader();
            this.bgLookForFiles = new System.ComponentModel.BackgroundWorker();
            this.panelFooter.SuspendLayout();
            this.SuspendLayout();
            // 
            // panelFooter
            // 
            this.panelFooter.Controls.Add(this.lblChecked);
            this.panelFooter.Controls.Add(this.lblDiscovered);
            this.panelFooter.Controls.Add(this.lblCheckedItems);
            this.panelFooter.Controls.Add(this.lblDiscoveredItems);
            this.panelFooter.Controls.Add(this.btnCancel);
            this.panelFooter.Controls.Add(this.btnOK);
            this.panelFooter.Controls.Add(this.chkZIP);
            resources.ApplyResources(this.panelFooter, "panelFooter");
            this.panelFooter.Name = "panelFooter";
            // 
            // lblChecked
            // 
            resources.ApplyResources(this.lblChecked, "lblChecked");
            this.lblChecked.Name = "lblChecked";
            // 
            // lblDiscovered
            // 
            resources.ApplyResources(this.lblDiscovered, "lblDiscovered");
            this.lblDiscovered.Name = "lblDiscovered";
            // 
            // lblCheckedItems
            // 
            resources.ApplyResources(this.lblCheckedItems, "lblCheckedItems");
            this.lblCheckedItems.Name = "lblCheckedItems";
            // 
            // lblDiscoveredItems
            // 
            resources.ApplyResources(this.lblDiscoveredItems, "lblDiscoveredItems");
            this.lblDiscoveredItems.Name = "lblDiscoveredItems";
            // 
            // btnCancel
            // 
            resources.ApplyResources(this.btnCancel, "btnCancel");
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // btnOK
            // 
            resources.ApplyResources(this.btnOK, "btnOK");
            this.btnOK.Name = "btnOK";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // chkZIP
            // 
            resources.ApplyResources(this.chkZIP, "chkZIP");
            this.chkZIP.Name = "chkZIP";
            this.chkZIP.UseVisualStyleBackColor = true;
            this.chkZIP.CheckedChanged += new System.EventHandler(this.chkZIP_CheckedChanged);
            // 
            // listView
            // 
            this.listView.CheckBoxes = true;
            this.listView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeaderFileName,
            this.columnHeaderLastModified,
            this.columnHeaderFileSize});
            resources.ApplyResources(this.listView, "listView");
            this.listView.GridLines = true;
            // The two groups are made from their names and the headers in the resources: Mono's ListViewGroup
            // cannot deserialize a serialized group (an empty group keeps a null item list).
            this.listView.Groups.AddRange(new System.Windows.Forms.ListViewGroup[] {
            new System.Windows.Forms.ListViewGroup("lgUpload", resources.GetString("lgUpload.Header")),
            new System.Windows.Forms.ListViewGroup("lgDisabled", resources.GetString("lgDisabled.Header"))});
            this.listView.Name = "listView";
            this.listView.OwnerDraw = true;
            this.listView.Sorting = System.Windows.Forms.SortOrder.Ascending;
            this.listView.UseCompatibleStateImageBehavior = false;
            this.listView.View = System.Windows.Forms.View.Details;
            this.listView.DrawItem += new System.Windows.Forms.DrawListViewItemEventHandler(this.listView1_DrawItem);
            this.listView.ItemCheck += new System.Windows.Forms.ItemCheckEventHandler(this.listView1_ItemCheck);
            this.listView.ItemChecked += new System.Windows.Forms.ItemCheckedEventHandler(this.listView1_ItemChecked);
            // 
            // columnHeaderFileName
            // 
            resources.ApplyResources(this.columnHeaderFileName, "columnHeaderFileName");
            // 
            // columnHeaderLastModified
            // 
            resources.ApplyResources(this.columnHeaderLastModified, "columnHeaderLastModified");
            // 
            // columnHeaderFileSize
            // 
            resources.ApplyResources(this.columnHeaderFileSize, "columnHeaderFileSize");
            // 
            // bgLookForFiles
            // 
            this.bgLookForFiles.WorkerReportsProgress = true;
            this.bgLookForFiles.WorkerSupportsCancellation = true;
            this.bgLookForFiles.DoWork += new System.ComponentModel.DoWorkEventHandler(this.bgLookForFiles_DoWork);
            this.bgLookForFiles.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.bgLookForFiles_ProgressChanged);
            this.bgLookForFiles.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.bgLookForFiles_RunWorkerCompleted);
            // 
            // frmConfigureDrop
            // 
            this.AcceptButton = this.btnOK;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScaleDimensions = new SizeF(96F, 96F);
            this.CancelButton = this.btnCancel;
            this.Controls.Add(this.listView);
            this.Controls.Add(this.panelFooter);
            this.Name = "frmConfigureDrop";
            this.TopMost = true;
            this.panelFooter.ResumeLayout(false);
            this.panelFooter.PerformLayout();
            this.ResumeLayout(false);

        }
        #endregion

        private System.Windows.Forms.Panel panelFooter;
        private System.Windows.Forms.CheckBox chkZIP;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.Label lblDiscoveredItems;
        private System.Windows.Forms.ListView listView;
        private System.Windows.Forms.ColumnHeader columnHeaderFileName;
        private System.Windows.Forms.ColumnHeader columnHeaderLastModified;
        private System.Windows.Forms.ColumnHeader columnHeaderFileSize;
        private System.ComponentModel.BackgroundWorker bgLookForFiles;
        private System.Windows.Forms.Label lblChecked;
        private System.Windows.Forms.Label lblDiscovered;
        private System.Windows.Forms.Label lblCheckedItems;
        /// <summary>
        /// Set by Create; used by chkZIP_CheckedChanged and passed on by btnOK_Click.
        /// </summary>
        private SessionInfo sessionInfo;
        /// <summary>
        /// True only while ProgressChanged adds a batch of items.
        /// </summary>
        private bool isLoading;
    }
}
