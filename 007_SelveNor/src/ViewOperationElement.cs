/*
 * A WinForms row that shows one file's upload: its shell icon, file name, status line, progress
 * bar, and delete and send buttons. Assigning BatchElement drives the display. It caches the file
 * item and sets the bar and send button from the upload state. It then calls ApplyResources to
 * build the status line, and reloads the icon only when the file extension changes. The buttons do
 * not act themselves; they raise CommandRequested with a CommandKey for the owner to handle.
 * ApplyResources reads both the file item and the batch element, so it needs BatchElement to have
 * been set first.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using SelveNor.Localization;
using SelveNor.Properties;
using SelveNor.Uploads;

namespace SelveNor
{
    public class ViewOperationElement : UserControl
    {
        private BatchElement _batchElement;
        /// <summary>
        /// Cached cast of the batch element's FileItem; the setter throws InvalidCastException if
        /// the item is any other type.
        /// </summary>
        private FileItem fileItem;
        private bool allowSendButton;

        private IContainer components;
        private PictureBox pictureBox1;
        private Label lblFileName;
        private Label lblProgress;
        private ProgressBar pBar;
        private Button cmdDel;
        private ToolTip toolTip;
        private Button cmdSend;

        private readonly ILocalization agentStringsLocalization = LocalizationFactory.Instance.GetLocalization(typeof(AgentStrings));

        public ViewOperationElement()
        {
            InitializeComponent();
            FormUtils.FixDpi(this);
        }

        protected override Point ScrollToControl(Control activeControl)
        {
            return base.ScrollToControl(activeControl);
        }

        /// <summary>
        /// Extension of the file whose icon was last loaded. It starts null, so the first
        /// assignment always loads an icon, even for an empty extension.
        /// </summary>
        private string _lastExt;

        [DefaultValue(false)]
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool AllowSendButton
        {
            get => allowSendButton;
            set
            {
                allowSendButton = value;
                // Takes effect at once, but the next BatchElement assignment may hide the button
                // again depending on the upload state.
                cmdSend.Visible = value;
            }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public BatchElement BatchElement
        {
            get => _batchElement;
            set
            {
                // fileItem is set before _batchElement and before ApplyResources, because both
                // later steps read it.
                fileItem = (FileItem)value.FileItem;
                _batchElement = value;
                lblFileName.Text = Path.GetFileName(fileItem.FullFileName);
                toolTip.SetToolTip(lblFileName, fileItem.FullFileName);

                switch (fileItem.State)
                {
                    case UploadingState.Pending:
                    case UploadingState.Uploading:
                        // Taking the larger value keeps the percentage at or below 100. For
                        // example, 30 bytes uploaded with a total of 0 gives 30*100/30 = 100, and
                        // 25 of 100 gives 25.
                        var bytesTotal = Math.Max(fileItem.BytesUploaded, fileItem.BytesTotal);

                        if (bytesTotal > 0)
                            pBar.Value = (int)(fileItem.BytesUploaded * 100 / bytesTotal);
                        else
                            pBar.Value = 0;

                        pBar.Visible = true;
                        cmdSend.Visible = AllowSendButton;
                        break;

                    case UploadingState.Done:
                        pBar.Value = 100;
                        pBar.Visible = true;
                        cmdSend.Visible = AllowSendButton;
                        break;

                    // Every state other than Pending, Uploading and Done, such as Error or
                    // ZipPending, hides both the bar and the send button.
                    default:
                        pBar.Visible = false;
                        cmdSend.Visible = false;
                        break;
                }

                // Enabled and Visible are set separately, so a visible send button stays greyed
                // out until the whole batch is Done.
                cmdSend.Enabled = _batchElement.BatchState == BatchState.Done;

                ApplyResources();

                var fileExtension = (Path.GetExtension(fileItem.FullFileName) ?? "").TrimStart('.');

                // Files with the same extension reuse the current icon. _lastExt is updated before
                // the load, so a failed load is not retried for that extension.
                if (fileExtension != _lastExt)
                {
                    _lastExt = fileExtension;

                    Utils.ExecuteAndLogError(() =>
                    {
                        // The using captures the old image before the new one is assigned and
                        // disposes it afterwards; a null old image is skipped.
                        using (pictureBox1.Image)
                            pictureBox1.Image = ShellIcon.GetLargeIcon(fileItem.FullFileName);
                    });
                }
            }
        }

        public event EventHandler<CommandEventArgs> CommandRequested;

        private void RaiseCommandRequested(CommandKey key)
        {
            var args = new CommandEventArgs { CommandKey = key };
            RaiseCommandRequested(args);
        }

        /// <summary>
        /// Protected overload so derived controls can raise the event with their own argument
        /// objects.
        /// </summary>
        protected void RaiseCommandRequested(CommandEventArgs args)
        {
            CommandRequested?.Invoke(this, args);
        }

        private void cmdDel_Click(object sender, EventArgs e)
        {
            RaiseCommandRequested(CommandKey.Delete);
        }

        private void cmdSend_Click(object sender, EventArgs e)
        {
            RaiseCommandRequested(CommandKey.SendMail);
        }

        /// <summary>
        /// Builds the status text from the upload state, refined by the batch state once the upload
        /// is done. It then picks the error colour and shortens the text to fit in front of the
        /// send button.
        /// </summary>
        public void ApplyResources()
        {
            bool isError = false;
            string statustext;


            switch (fileItem.State)
            {
                case UploadingState.Error:
                    // An error without a message is shown as canceled.
                    if (string.IsNullOrEmpty(fileItem.ErrorMessage))
                        statustext = agentStringsLocalization.GetString("Status_Canceled");
                    else
                        statustext = fileItem.ErrorMessage;

                    isError = true;
                    break;

                case UploadingState.Done:
                    statustext = agentStringsLocalization.GetString("Status_Uploaded");

                    switch (BatchElement.BatchState)
                    {
                        case BatchState.Sending:
                            statustext = agentStringsLocalization.GetString("Status_Sending");
                            break;

                        case BatchState.Sent:
                            statustext = agentStringsLocalization.GetString("Status_Sent");
                            break;

                        case BatchState.Error:
                            statustext = Utils.FirstValue(BatchElement.BatchError, fileItem.ErrorMessage,
                                agentStringsLocalization.GetString("Status_Error"));

                            isError = true;
                            break;

                        default:
                            statustext = agentStringsLocalization.GetString("Status_Uploaded");
                            break;
                    }

                    break;

                case UploadingState.ZipPending:
                    statustext = agentStringsLocalization.GetString("Status_Zipped");
                    break;

                // Pending, Uploading and any other unlisted state show the remaining time, or an
                // unknown-time text when none is known.
                default:
                    statustext = fileItem.Remaining.HasValue
                        ? Utils.Format(AgentUtils.GetResourceString("TimeRemaining"), Utils.ToString(fileItem.Remaining.Value))
                        : AgentUtils.GetResourceString("TimeRemainingUnknown");

                    break;
            }

            // Color.Empty resets the row to its default background after an earlier error.
            BackColor = isError ? Color.LightPink : Color.Empty;

            using (var g = Graphics.FromHwnd(lblProgress.Handle))
            {
                var formatMask = agentStringsLocalization.GetString("ProgressMask");

                // Only the status part varies between calls, so the byte counts and speed stay
                // intact when the text is shortened.
                Func<string, string> updateMask = s => Utils.Format(formatMask,
                    Utils.BytesToString(fileItem.BytesUploaded, 1, 1),
                    Utils.BytesToString(fileItem.BytesTotal, 1, 1),
                    s,
                    Utils.BytesToString(fileItem.UploadStatistics.BytesPerSecond, 0, 0));

                var fullText = updateMask(statustext);
                // Measured to the send button's left edge, even when that button is hidden.
                var maxWidth = cmdSend.Left - lblProgress.Left;
                var input = fullText;

                float size = g.MeasureString(fullText, lblProgress.Font).Width;

                if (size > maxWidth)
                {
                    string source = "";

                    float test = g.MeasureString(updateMask(source), lblProgress.Font).Width;

                    // If the fixed parts alone do not fit, the full text is kept unshortened.
                    if (test < maxWidth && test < maxWidth)
                    {
                        // Characters are kept in proportion to the width left for the status. For
                        // example, maxWidth 300, size 400, test 200 and a 50-character status give
                        // floor(50*100/200) = 25 characters.
                        source = statustext.Substring(0, (int)Math.Floor(statustext.Length * (maxWidth - test) / (size - test)));
                        input = updateMask(source);
                    }
                }

                lblProgress.Text = input;
                // The tooltip always holds the unshortened text.
                toolTip.SetToolTip(lblProgress, fullText);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // components owns the tooltip, so disposing it releases the tooltip as well.
            if (disposing && components != null)
                components.Dispose();

            base.Dispose(disposing);
        }

        /// <summary>
        /// Positions are laid out for 96 DPI and scaled by AutoScaleMode.Dpi. The buttons and bar
        /// are anchored right so they follow the row's width.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.lblFileName = new System.Windows.Forms.Label();
            this.lblProgress = new System.Windows.Forms.Label();
            this.pBar = new System.Windows.Forms.ProgressBar();
            this.cmdDel = new System.Windows.Forms.Button();
            this.toolTip = new System.Windows.Forms.ToolTip(this.components);
            this.cmdSend = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // pictureBox1
            // 
            this.pictureBox1.Location = new System.Drawing.Point(0, 0);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(32, 32);
            this.pictureBox1.TabIndex = 0;
            this.pictureBox1.TabStop = false;
            // 
            // lblFileName
            // 
            this.lblFileName.AutoSize = true;
            this.lblFileName.Location = new System.Drawing.Point(38, 0);
            this.lblFileName.Name = "lblFileName";
            this.lblFileName.Size = new System.Drawing.Size(88, 13);
            this.lblFileName.TabIndex = 1;
            this.lblFileName.Text = "somefilename.ext";
            // 
            // lblProgress
            // 
            this.lblProgress.AutoSize = true;
            this.lblProgress.ForeColor = System.Drawing.SystemColors.GrayText;
            this.lblProgress.Location = new System.Drawing.Point(38, 15);
            this.lblProgress.Name = "lblProgress";
            this.lblProgress.Size = new System.Drawing.Size(277, 13);
            this.lblProgress.TabIndex = 1;
            this.lblProgress.Text = "22.1 MB of 55.2 MB, about a minute remaining, 100 KB/s";
            // 
            // pBar
            // 
            this.pBar.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.pBar.Location = new System.Drawing.Point(327, 15);
            this.pBar.Name = "pBar";
            this.pBar.Size = new System.Drawing.Size(133, 13);
            this.pBar.TabIndex = 2;
            // 
            // cmdDel
            // 
            this.cmdDel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.cmdDel.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.cmdDel.Image = global::SelveNor.Properties.Resources.delete2;
            this.cmdDel.Location = new System.Drawing.Point(501, 0);
            this.cmdDel.Name = "cmdDel";
            this.cmdDel.Size = new System.Drawing.Size(32, 32);
            this.cmdDel.TabIndex = 3;
            this.cmdDel.UseVisualStyleBackColor = true;
            this.cmdDel.Click += new System.EventHandler(this.cmdDel_Click);
            // 
            // cmdSend
            // 
            this.cmdSend.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.cmdSend.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.cmdSend.Image = global::SelveNor.Properties.Resources.mail16;
            this.cmdSend.Location = new System.Drawing.Point(466, 0);
            this.cmdSend.Name = "cmdSend";
            this.cmdSend.Size = new System.Drawing.Size(32, 32);
            this.cmdSend.TabIndex = 3;
            this.cmdSend.UseVisualStyleBackColor = true;
            this.cmdSend.Click += new System.EventHandler(this.cmdSend_Click);
            // 
            // ViewQueueElement
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.Controls.Add(this.cmdSend);
            this.Controls.Add(this.cmdDel);
            this.Controls.Add(this.pBar);
            this.Controls.Add(this.lblProgress);
            this.Controls.Add(this.lblFileName);
            this.Controls.Add(this.pictureBox1);
            this.Name = "ViewQueueElement";
            this.Size = new System.Drawing.Size(536, 32);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
