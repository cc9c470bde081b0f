/*
 * The form is built in code as a checkbox list of the mail's attachments over a bottom row of
 * buttons, and each row keeps its AttachmentSourceInfo in Tag. Init fills the list, and Remove
 * moves selected rows into a separate list of attachments to drop. Once the dialog has closed, the
 * caller reads UploadAll, UploadAttachments and DeleteAttachments. ShowSettingsOnLoad only sets a
 * flag that OnShown reads, so it has to be called before the form is shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using SelveNor.Wcf;

namespace SelveNor
{
    /// <summary>
    /// Manage attachments (WCF DisplayManageAttachments): the mail's unsecured attachments, each ticked to be
    /// uploaded or marked to be removed from the mail; Upload all; the auto-upload settings; and, when the
    /// request comes from sending, Cancel send.
    /// </summary>
    public class frmAskUploadAttachments : Form, IAskUploadAttachmentsUI
    {
        private readonly ListView lvAttachments = new ListView { Dock = DockStyle.Fill, View = View.Details, CheckBoxes = true, FullRowSelect = true, Name = "lvAttachments" };
        /// <summary>
        /// Both upload buttons end the dialog with OK. Only the Click handler of Upload all tells
        /// them apart, by setting UploadAll.
        /// </summary>
        private readonly Button btnUpload = new Button { AutoSize = true, Text = "Upload selected", DialogResult = DialogResult.OK, Name = "btnUpload" };
        private readonly Button btnUploadAll = new Button { AutoSize = true, Text = "Upload all", DialogResult = DialogResult.OK, Name = "btnUploadAll" };
        /// <summary>
        /// Remove has no DialogResult, so the dialog stays open while rows are taken out.
        /// </summary>
        private readonly Button btnDelete = new Button { AutoSize = true, Text = "Remove", Name = "btnDelete" };
        /// <summary>
        /// Hidden until EnableCancelSend is called. Its Abort result lets the caller tell a
        /// cancelled send from a plain Cancel.
        /// </summary>
        private readonly Button btnCancelSend = new Button { AutoSize = true, Visible = false, DialogResult = DialogResult.Abort, Name = "btnCancelSend" };
        private readonly Button btnCancel = new Button { AutoSize = true, DialogResult = DialogResult.Cancel, Name = "btnCancel" };
        private readonly LinkLabel lnkSettings = new LinkLabel { AutoSize = true, Text = "Settings", Name = "lnkSettings" };
        /// <summary>
        /// The attachments of removed rows, in the order they were removed. A row leaves the list
        /// when it is added here, so it cannot be added twice.
        /// </summary>
        private readonly List<AttachmentSourceInfo> deleted = new List<AttachmentSourceInfo>();
        private bool showSettingsOnLoad;

        public frmAskUploadAttachments()
        {
            Text = Utils.Messages.ApplicationName;
            ClientSize = new System.Drawing.Size(520, 300);
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            ShowInTaskbar = false;
            btnCancel.Text = ButtonCaptions.ButtonCancelCaption;
            btnCancelSend.Text = ButtonCaptions.ButtonAbortCaption;
            lvAttachments.Columns.Add("File", 340);
            lvAttachments.Columns.Add("Size", 120, HorizontalAlignment.Right);

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Padding = new Padding(3) };
            // With right-to-left flow, the first control added sits at the far right. Cancel ends
            // up rightmost and the Settings link leftmost.
            buttons.Controls.AddRange(new Control[] { btnCancel, btnCancelSend, btnUploadAll, btnUpload, btnDelete, lnkSettings });
            Controls.Add(lvAttachments);
            // The bottom panel is added last, so it is docked first and the filling list takes
            // only the space above it.
            Controls.Add(buttons);
            AcceptButton = btnUpload;
            CancelButton = btnCancel;

            btnUploadAll.Click += (s, e) => UploadAll = true;
            btnDelete.Click += btnDelete_Click;
            lnkSettings.LinkClicked += (s, e) => ShowSettings(this);
            FormUtils.FixDpi(this);
        }

        /// <summary>
        /// Lists the attachments; ticked for upload: all (All), those at or above the size that asks for
        /// upload (ThresholdExceeded), none (None).
        /// </summary>
        public void Init(AttachmentSourceInfo[] attachments, InitialUploadState state, AttachmentRequestSource source)
        {
            if (attachments == null) throw new ArgumentNullException(nameof(attachments));
            var thresholdKb = MigrationUtils.Instance.CurrentSettings.AutoUploadWhenSendThresholdDisplayKb;
            // Clearing first makes a second Init replace the rows instead of appending to them.
            lvAttachments.Items.Clear();
            foreach (var attachment in attachments)
            {
                var item = new ListViewItem(attachment.FileName) { Tag = attachment };
                item.SubItems.Add(Utils.GetFileSize(attachment.FileLength));
                item.Checked = state == InitialUploadState.All
                    || (state == InitialUploadState.ThresholdExceeded && attachment.FileLength >= thresholdKb * 1024L);
                lvAttachments.Items.Add(item);
            }
        }

        public void ShowSettingsOnLoad()
        {
            showSettingsOnLoad = true;
        }

        public void EnableCancelSend()
        {
            btnCancelSend.Visible = true;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The settings dialog opens only once this form is on screen, so that it can be owned
            // by it.
            if (showSettingsOnLoad)
                ShowSettings(this);
        }

        private void btnDelete_Click(object sender, EventArgs e)
        {
            foreach (ListViewItem item in lvAttachments.SelectedItems)
            {
                // The attachment is listed for removal from the mail, and its row leaves the list,
                // so UploadAttachments no longer sees it.
                deleted.Add((AttachmentSourceInfo)item.Tag);
                lvAttachments.Items.Remove(item);
            }
        }

        public bool UploadAll { get; private set; }

        public AttachmentSourceInfo[] DeleteAttachments()
        {
            return deleted.ToArray();
        }

        public AttachmentSourceInfo[] UploadAttachments()
        {
            // With UploadAll every remaining row counts whatever its tick. Removed rows are no
            // longer in the list and never count.
            return lvAttachments.Items.Cast<ListViewItem>()
                .Where(i => UploadAll || i.Checked)
                .Select(i => (AttachmentSourceInfo)i.Tag)
                .ToArray();
        }

        /// <summary>
        /// The auto-upload settings for sending (frmAskUploadAttachmentsSettings); OK saves them.
        /// </summary>
        public static void ShowSettings(IWin32Window owner)
        {
            var provider = MigrationUtils.Instance.SettingsProvider;
            using (var dlg = new frmAskUploadAttachmentsSettings())
            {
                dlg.Init(provider.CurrentSettings);
                // The provider saves only on OK. Any other result skips the Save call.
                if (dlg.ShowDialog(owner) == DialogResult.OK)
                    provider.Save();
            }
        }
    }
}
