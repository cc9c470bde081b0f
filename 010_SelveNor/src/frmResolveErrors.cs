/*
 * Shows a list of file items split into an "errors" group and a "no errors" group and lets the
 * user choose to resolve, delete or ignore them. The caller fills the list with SetItems and may
 * pass an exception to SetLastError, which reveals a link to its full text. The three option
 * buttons share one handler that turns OK off while Resolve is chosen and any selected row has an
 * error. Skin wrappers for the list and the two context-menu items are created once in the
 * constructor and exposed through IResolveErrorsSkin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using SelveNor.Uploads;
using SelveNor.WinUI.Skins;

namespace SelveNor
{
    /// <summary>
    /// Form that allows the user to select how to resolve errors
    /// found in the listed file items.
    /// </summary>
    public partial class frmResolveErrors : Form, IResolveErrorsSkin
    {
        /// <summary>
        /// Skin wrappers around the designer controls, built in the constructor and returned
        /// unchanged by the IResolveErrorsSkin properties.
        /// </summary>
        private ISkinButton OpenSelectedSkin;
        private ISkinButton DeleteSelectedSkin;
        private ISkinMultipleSelector ItemsSelectorSkin;

        /// <summary>
        /// The last error to show to the user.
        /// </summary>
        private Exception lastError;

        #region Constructor

        /// <summary>
        /// Constructor.
        /// </summary>
        public frmResolveErrors()
        {
            InitializeComponent();

            FormUtils.FixDpi(this);

            // Runs after InitializeComponent because the wrapped controls must already exist.
            SkinFactory.Instance.Create(lvItems, out ItemsSelectorSkin);
            SkinFactory.Instance.Create(openToolStripMenuItem, out OpenSelectedSkin);
            SkinFactory.Instance.Create(deleteToolStripMenuItem, out DeleteSelectedSkin);
        }

        /// <summary>
        /// Re-applies localized text and layout to each control by its resource key. The two list
        /// groups are found by the names "groupWithErrors" and "groupNoErrors", so those names must
        /// match the groups loaded from resources.
        /// </summary>
        public void ReapplyUiResources()
        {
            using (var helper = FormUtils.Localize(this))
            {
                var localization = helper.ControlLocalization;

                this.lvItems.View = System.Windows.Forms.View.Details;
                localization.ApplyResources(this.lvItems, "lvItems");

                localization.ApplyResources(this.lvItems.Groups["groupWithErrors"], "groupWithErrors");
                localization.ApplyResources(this.lvItems.Groups["groupNoErrors"], "groupNoErrors");
                localization.ApplyResources(this.columnFileName, "columnFileName");
                localization.ApplyResources(this.columnSize, "columnSize");
                localization.ApplyResources(this.columnError, "columnError");
                localization.ApplyResources(this.btnOk, "btnOk", ButtonCaptions.ButtonOkCaption);
                localization.ApplyResources(this.btnCancel, "btnCancel", ButtonCaptions.ButtonCancelCaption);
                localization.ApplyResources(this.contextMenuStrip, "contextMenuStrip");
                localization.ApplyResources(this.openToolStripMenuItem, "openToolStripMenuItem");
                localization.ApplyResources(this.deleteToolStripMenuItem, "deleteToolStripMenuItem");
                localization.ApplyResources(this.groupBoxOption, "groupBoxOption");
                localization.ApplyResources(this.optionIgnore, "optionIgnore");
                localization.ApplyResources(this.optionDelete, "optionDelete");
                localization.ApplyResources(this.optionResolve, "optionResolve");
                localization.ApplyResources(this, "$this");
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // Localization runs after base.OnLoad, so it also overrides values applied when the
            // form was constructed.
            ReapplyUiResources();
        }

        #endregion Constructor

        /// <summary>
        /// A null item or a null or empty ErrorMessage both count as no error.
        /// </summary>
        public static bool HasError(FileItemCore item)
        {
            return !string.IsNullOrEmpty(item?.ErrorMessage);
        }

        /// <summary>
        /// Builds all rows first and then swaps them in, so the previous rows are cleared only once
        /// the new set is ready. Each row holds alias, formatted size and error text, in the column
        /// order set by the designer.
        /// </summary>
        public void SetItems(FileItem[] items)
        {
            if (items == null) { throw new ArgumentNullException("items"); }

            ListViewGroup groupNoErrors = lvItems.Groups["groupNoErrors"];
            ListViewGroup groupWithErrors = lvItems.Groups["groupWithErrors"];

            var itemsToAdd = new List<ListViewItem>();

            foreach (FileItem item in items)
            {
                var li = new ListViewItem
                {
                    Text = item.Alias,
                };

                li.SubItems.Add(Utils.GetFileSize(item.BytesTotal));
                li.SubItems.Add(item.ErrorMessage);

                // The group picked here is what optionResolve_CheckedChanged later reads to decide
                // whether OK is allowed.
                li.Group = HasError(item) ? groupWithErrors : groupNoErrors;

                // The shell icon is cached in imageList16 under the file's full path, and ImageKey
                // is set only when a bitmap came back, so rows without an icon show none.
                Utils.ExecuteAndLogError(() =>
                {
                    var bmp = ShellIcon.GetSmallIcon(item.FullFileName);

                    if (bmp != null)
                    {
                        imageList16.Images.Add(item.FullFileName, bmp);
                        li.ImageKey = item.FullFileName;
                    }
                });

                // Keeps the source FileItem on the row so later code can map a selected row back
                // to its item.
                li.Tag = item;

                itemsToAdd.Add(li);
            }

            lvItems.Items.Clear();
            lvItems.Items.AddRange(itemsToAdd.ToArray());
        }

        void contextMenuStrip_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Runs each time the menu is about to open, before its items are shown.
            ItemsSelectorSkin.FireAction();
        }

        #region IResolveErrorsSkin

        public ISkinButton OpenSelected { get { return OpenSelectedSkin; } }
        public ISkinButton DeleteSelected { get { return DeleteSelectedSkin; } }
        public ISkinMultipleSelector ItemsSelector { get { return ItemsSelectorSkin; } }

        #endregion

        /// <summary>
        /// Shared by all three option buttons. Example: Resolve chosen with two selected rows, one
        /// in groupWithErrors, gives OK disabled; switching to Delete enables it again. It runs
        /// only when an option changes, so the result reflects the selection at that moment.
        /// </summary>
        void optionResolve_CheckedChanged(object sender, EventArgs e)
        {
            bool okOk = true;
            if (this.SelectedOption == ResolveErrorOption.Resolve)
            {
                foreach (ListViewItem li in lvItems.SelectedItems)
                {
                    if (li.Group != null && li.Group.Name == "groupWithErrors")
                    {
                        okOk = false;
                        break;
                    }
                }
            }
            btnOk.Enabled = okOk;
        }

        /// <summary>
        /// Delete wins over Ignore, and Resolve is returned whenever neither of those is checked,
        /// including when no button is checked at all.
        /// </summary>
        public ResolveErrorOption SelectedOption
        {
            get
            {
                if (optionDelete.Checked) { return ResolveErrorOption.Delete; }
                if (optionIgnore.Checked) { return ResolveErrorOption.Ignore; }
                return ResolveErrorOption.Resolve;
            }
        }

        void btnOk_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        /// <summary>
        /// Passing null hides the link; otherwise the link shows the exception's full ToString
        /// text.
        /// </summary>
        public void SetLastError(Exception ex)
        {
            this.lastError = ex;

            if (ex != null)
            {
                this.lnkLastError.Text = ex.ToString();
                this.lnkLastError.Visible = true;
            }
            else
            {
                this.lnkLastError.Visible = false;
            }
        }

        void lnkLastError_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Shows the whole exception text, stack trace included, not just its message.
            FormUtils.ShowEx(this, lastError.ToString());
        }
    }
}
