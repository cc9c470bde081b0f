/*
 * Lists the account's earlier uploads in a checkable list so the user can pick some to send again.
 * OnLoad starts a background worker that asks the server for the attachments. When the worker
 * completes, it fills the list, leaving out the excluded attachment ids, or shows the error in the
 * status label. OK stays enabled only while at least one row is ticked. After OK, GetSelectedFiles
 * turns the ticked rows back into ResendFileInfo entries, with the checksum read from hex.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using SelveNor.Fta;

namespace SelveNor
{
    /// <summary>
    /// The files uploaded earlier to the account (the server's unattached attachments), to pick some to
    /// send again. Files named by SetExcludeFiles are not listed. GetSelectedFiles gives the ticked files
    /// after OK, else null.
    /// </summary>
    public class ShowExistingFilesForm : Form
    {
        private readonly ListView lvFiles = new ListView { Dock = DockStyle.Fill, View = View.Details, CheckBoxes = true, FullRowSelect = true, Name = "lvFiles" };
        private readonly Label lblStatus = new Label { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(3), Name = "lblStatus" };
        /// <summary>
        /// Starts disabled; the ItemChecked handler in the constructor enables it once a row is
        /// ticked.
        /// </summary>
        private readonly Button btnOk = new Button { AutoSize = true, DialogResult = DialogResult.OK, Enabled = false, Name = "btnOk" };
        private readonly Button btnCancel = new Button { AutoSize = true, DialogResult = DialogResult.Cancel, Name = "btnCancel" };
        private readonly BackgroundWorker bgLoad = new BackgroundWorker();
        /// <summary>
        /// Never null: SetExcludeFiles turns null into an empty array, so the filter in the
        /// completion handler can call All on it directly.
        /// </summary>
        private ResendFileInfo[] excludeFiles = new ResendFileInfo[0];

        public ShowExistingFilesForm()
        {
            Text = Properties.Resources.Icon_ShowExistingFilesForm;
            Icon = Properties.Resources.FileCabinet;
            ClientSize = new System.Drawing.Size(440, 340);
            ShowInTaskbar = false;
            btnOk.Text = ButtonCaptions.ButtonOkCaption;
            btnCancel.Text = ButtonCaptions.ButtonCancelCaption;
            lvFiles.Columns.Add("File", 300);
            lvFiles.Columns.Add("Size", 100, HorizontalAlignment.Right);

            // Flows right to left, so Cancel, added first, sits at the far right and OK sits to
            // its left.
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Padding = new Padding(3) };
            buttons.Controls.Add(btnCancel);
            buttons.Controls.Add(btnOk);
            // Docking is laid out from the last added control back to the first: the buttons take
            // the bottom, the label takes the top, and the list fills what is left.
            Controls.Add(lvFiles);
            Controls.Add(lblStatus);
            Controls.Add(buttons);
            AcceptButton = btnOk;
            CancelButton = btnCancel;

            bgLoad.DoWork += bgLoad_DoWork;
            bgLoad.RunWorkerCompleted += bgLoad_RunWorkerCompleted;
            // Recomputed on every tick change, so unticking the last row disables OK again.
            lvFiles.ItemChecked += (s, e) => btnOk.Enabled = lvFiles.CheckedItems.Count > 0;
            FormUtils.FixDpi(this);
        }

        /// <summary>
        /// Files already on the item, by attachment id; they are left out of the list.
        /// </summary>
        public void SetExcludeFiles(ResendFileInfo[] files)
        {
            excludeFiles = files ?? new ResendFileInfo[0];
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // The wait cursor stays on until the completion handler turns it off.
            UseWaitCursor = true;
            bgLoad.RunWorkerAsync();
        }

        private static void bgLoad_DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs on a pool thread and touches no controls; an exception reaches the completion
            // handler as e.Error.
            using (var uploader = new Uploader(ClassFactory.Instance))
                e.Result = Utils.TaskResult(new UploaderWorker(uploader).GetAvailableAttachmentsAsync());
        }

        private void bgLoad_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // The form may be closed before the load finishes, so nothing is touched then.
            if (IsDisposed)
                return;
            UseWaitCursor = false;
            if (e.Error != null)
            {
                // Only the innermost exception's message is shown, and the list stays empty.
                lblStatus.Text = e.Error.GetBaseException().Message;
                return;
            }
            // null: the server could not be asked (the uploader traced why)
            var attachments = (UploadedAttachmentInfo[])e.Result;
            if (attachments == null)
            {
                lblStatus.Text = Messages.PleaseDownloadAndCheck;
                return;
            }
            lvFiles.BeginUpdate();
            // With attachment ids 1, 2 and 3 and an excluded AttachmentId of 2, rows are added for
            // 1 and 3 only.
            foreach (var attachment in attachments.Where(a => excludeFiles.All(x => x.AttachmentId != a.Id)))
            {
                // The Tag keeps the attachment so GetSelectedFiles can read it back from the
                // ticked rows.
                var item = new ListViewItem(attachment.FileName) { Tag = attachment };
                item.SubItems.Add(Utils.GetFileSize(attachment.Size));
                lvFiles.Items.Add(item);
            }
            lvFiles.EndUpdate();
        }

        public ResendFileInfo[] GetSelectedFiles()
        {
            // Cancel or closing the form gives null rather than an empty array.
            if (DialogResult != DialogResult.OK)
                return null;
            // The server's file name becomes the alias, and the size and id are copied unchanged.
            return lvFiles.CheckedItems.Cast<ListViewItem>()
                .Select(i => (UploadedAttachmentInfo)i.Tag)
                .Select(a => new ResendFileInfo
                {
                    AttachmentId = a.Id,
                    Alias = a.FileName,
                    FileSize = a.Size,
                    Sha1Hash = ToBytes(a.Checksum)
                })
                .ToArray();
        }

        /// <summary>
        /// The server's SHA1 checksum (hex) as bytes; null when there is none.
        /// </summary>
        private static byte[] ToBytes(string hex)
        {
            // An empty or odd-length string gives null. Otherwise each pair of characters is read
            // as one base-16 byte, so "0aff" gives 0x0A, 0xFF.
            if (string.IsNullOrEmpty(hex) || hex.Length % 2 != 0)
                return null;
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        }
    }
}
