/*
 * Collects recipients, a subject and a message for an upload session's files, then asks the
 * uploader service to send them. The constructor builds the layout in code. Init must run before a
 * send, because the click handler reads the session that Init stores. On Send, the handler splits
 * the recipient text and HTML-encodes the message. It then takes the expiry and security options
 * from the current settings and closes the form only when the service reports the message as
 * queued.
 */
using System;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using SelveNor.Wcf;

namespace SelveNor
{
    /// <summary>
    /// Sends the files of an upload session as a message: recipients, subject and text; the server mails
    /// the recipients the download links (FormUtils.ShowForm).
    /// </summary>
    public class frmSendMessage : Form
    {
        private readonly TextBox txtTo = new TextBox { Dock = DockStyle.Fill, Name = "txtTo" };
        private readonly TextBox txtSubject = new TextBox { Dock = DockStyle.Fill, Name = "txtSubject" };
        private readonly TextBox txtMessage = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical, Height = 120, Name = "txtMessage" };
        private readonly ListBox lstFiles = new ListBox { Dock = DockStyle.Fill, Height = 60, Name = "lstFiles" };
        private readonly Button btnSend = new Button { AutoSize = true, Name = "btnSend" };
        private readonly Button btnCancel = new Button { AutoSize = true, DialogResult = DialogResult.Cancel, Name = "btnCancel" };
        /// <summary>
        /// Set by Init; btnSend_Click passes its SessionId to the service.
        /// </summary>
        private SessionInfo sessionInfo;

        public frmSendMessage()
        {
            Text = Utils.Messages.ApplicationName;
            ClientSize = new System.Drawing.Size(420, 320);
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            btnSend.Text = ButtonCaptions.ButtonSendCaption;
            btnCancel.Text = ButtonCaptions.ButtonCancelCaption;
            btnSend.Click += btnSend_Click;
            // Cancel closes the form itself: shown modeless after an upload, a DialogResult alone does not close it.
            btnCancel.Click += (s, e) => Close();

            // With RightToLeft flow the first control added sits at the right edge, so Cancel ends
            // up rightmost with Send to its left.
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
            buttons.Controls.Add(btnCancel);
            buttons.Controls.Add(btnSend);
            var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(6) };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            AddRow(table, "To", txtTo);
            AddRow(table, "Subject", txtSubject);
            AddRow(table, "Message", txtMessage);
            AddRow(table, "Files", lstFiles);
            // After the four AddRow calls RowCount is 4, so the buttons take row 4, below Files,
            // and span both columns.
            table.Controls.Add(buttons, 0, table.RowCount);
            table.SetColumnSpan(buttons, 2);
            Controls.Add(table);
            AcceptButton = btnSend;
            CancelButton = btnCancel;
            FormUtils.FixDpi(this);
        }

        /// <summary>
        /// Puts the caption in column 0 and the control in column 1 of row RowCount, then
        /// increments RowCount so the next call fills a new row; the first call uses row 0 and
        /// leaves RowCount at 1.
        /// </summary>
        private static void AddRow(TableLayoutPanel table, string caption, Control control)
        {
            table.Controls.Add(new Label { Text = caption, AutoSize = true, Anchor = AnchorStyles.Left | AnchorStyles.Top }, 0, table.RowCount);
            table.Controls.Add(control, 1, table.RowCount);
            table.RowCount++;
        }

        public void Init(SessionInfo session, FileItem[] files)
        {
            sessionInfo = session;
            txtSubject.Text = Messages.DefaultSubjectLine;
            txtMessage.Text = Messages.DefaultMessageBody;
            lstFiles.Items.Clear();
            // A null array leaves the list empty; only each file's Alias is shown.
            foreach (var file in files ?? new FileItem[0])
                lstFiles.Items.Add(file.Alias);
        }

        private void btnSend_Click(object sender, EventArgs e)
        {
            var recipients = txtTo.Text.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (recipients.Length == 0)
            {
                FormUtils.ShowEx(this, Utils.Messages.Error_EnterAtLeastOneEmailAddress);
                return;
            }

            var settings = MigrationUtils.Instance.CurrentSettings;
            var message = new SendMessageInfo
            {
                RecipientsTo = recipients,
                Subject = txtSubject.Text,
                HtmlBody = string.Join("<br>", txtMessage.Lines.Select(WebUtility.HtmlEncode))
            };
            var options = new UploadOptions
            {
                ExpiresAt = DateTime.Today.AddDays(settings.DefaultDaysExpiration),
                ExpiresAfterDownloads = settings.DefaultExpirationDownloadCountResolved,
                SecureOptions = settings.GetDefaultSecureOption(),
                NotifyRecipientMode = NotifyRecipientMode.Always
            };
            bool queued = false;
            FormUtils.ExecuteAndShowError(() => MigrationUtils.Instance.ExecuteActionOnUploaderService(
                s => queued = s.SendMessage(sessionInfo.SessionId, message, options, true)), this);
            // queued becomes true only when SendMessage returned true; otherwise the form stays
            // open with the user's input so the send can be retried.
            if (queued)
            {
                // Setting OK before Close lets a caller that showed the form modally see the
                // success.
                DialogResult = DialogResult.OK;
                Close();
            }
        }
    }
}
