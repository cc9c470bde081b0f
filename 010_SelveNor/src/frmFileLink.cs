/*
 * Lets the user create a share link for one file, and copy it, once the file's upload has
 * finished. Init must run first: it applies the expiration, authentication and password settings,
 * then either treats the file as uploaded or starts the bgUpload worker, which polls the uploader
 * service for the session's status. Progress and completion events update the label and progress
 * bar on the UI thread, and completion enables link creation. bgCreateLink asks the service for
 * the URL off the UI thread and its completion shows it. The isUploaded, canceled and linkCopied
 * flags decide which prompt FormClosing shows.
 */
using Infragistics.Win.UltraWinEditors;
using SelveNor.Localization;
using SelveNor.Wcf;
using SelveNor.WinUI;
using SelveNor.Properties;
using SelveNor.Uploads;
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using SelveNor.Settings;

namespace SelveNor
{
	public partial class frmFileLink : Form
	{
		FileItem 	_item;
		/// <summary>
		/// Holds the final status stored by the poller; while it is null, UploadStatus falls back
		/// to the item's own status.
		/// </summary>
		UploadStatusFile _uploadStatus 	= null;


        bool passwordEnabled;
        bool requireAuthenticationEnabled;

		Guid 		_sessionId;
		/// <summary>
		/// canceled is set when the service reports the upload as Canceled, and linkCopied after a
		/// clipboard copy; both turn off prompts in FormClosing.
		/// </summary>
		bool		isUploaded, canceled, linkCopied;

		#region *** Construction ***
		public frmFileLink()
		{
			InitializeComponent();

			FormUtils.FixDpi(this);
		}

		private Guid _elementId
		{
			// _item is assigned only in Init, so reading this before Init throws a
			// NullReferenceException.
			get { return _item.ElementId; }
		}

		private UploadStatusFile UploadStatus
		{
			get
			{
				return _uploadStatus ?? _item?.UploadStatus;
			}
			set
			{
				_uploadStatus = value;
			}
		}

		private string _itemAttachmentId
		{
			get
			{
                // Null when there is no status at all, which keeps createFileLink disabled in
                // OnUploaded and OnCreateFileLink.
                return UploadStatus?.AttachmentId;
			}
		}
		#endregion

		#region *** Events ***
		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);

			ApplyResources();
		}
		private void ApplyResources()
		{
			using (var ctlResources = FormUtils.Localize(this))
			{
				ILocalization resources = ctlResources.ControlLocalization;
				resources.ApplyResources(dtSelect, "dtSelect");

				resources.ApplyResources(lblFilesExpire, "lblFilesExpire", ButtonCaptions.LabelFilesExpire);
                resources.ApplyResources(lblPassword, "lblFilesExpire", ButtonCaptions.LabelFilesExpire);
                resources.ApplyResources(expirationPanel, "expirationPanel");

                resources.ApplyResources(requireAuthentication, "requireAuthentication");
				resources.ApplyResources(flowLayoutPanelMain, "flowLayoutPanelMain");
				resources.ApplyResources(requireDownloadReceipt, "requireDownloadReceipt");
				resources.ApplyResources(createFileLink, "createFileLink");
				resources.ApplyResources(pbCreateLink, "pbCreateLink");
				resources.ApplyResources(tableLayoutPanel1, "tableLayoutPanel1");
				resources.ApplyResources(lblFileName, "lblFileName");

				resources.ApplyResources(lblPassword, "lblPassword", ButtonCaptions.PasswordLabel);
                resources.ApplyResources(txtPassword, "txtPassword");
                resources.ApplyResources(PasswordPanel, "PasswordPanel");

                // Puts the alias back because the localization of lblFileName just above replaced
                // its text.
                if (_item != null)
					lblFileName.Text = _item.Alias;

				resources.ApplyResources(pbUpload, "pbUpload");
				resources.ApplyResources(btnCancel, "btnCancel", ButtonCaptions.ButtonCancelCaption);
				resources.ApplyResources(txtUrl, "txtUrl");
				resources.ApplyResources(tableLayoutPanel2, "tableLayoutPanel2");
				resources.ApplyResources(link, "link");
				resources.ApplyResources(copyLink, "copyLink");
				resources.ApplyResources(this, "$this");
			}
		}

		/// <summary>
		/// Throws for a null item or an empty session id before any state is changed.
		/// </summary>
		public void Init(Guid sessionId, FileItem item)
		{
			if (item == null)
                throw new ArgumentNullException(nameof(item));

            if (sessionId == Guid.Empty)
                throw new ArgumentNullException(nameof(sessionId));

			_item = item;


            var currentSettings = MigrationUtils.Instance.CurrentSettings;
			DateTime today = DateTime.Today;

            // For example, a default of 7 days sets the editor to today plus 7; MinDate below
            // stops earlier dates.
            this.dtSelect.Value = today.AddDays(currentSettings.FileLinkDefaultExpirationDaysResolved);

			// Without a maximum setting, MaxDate keeps its default.
			if (currentSettings.FileLinkMaxExpirationDaysResolved.HasValue)
                this.dtSelect.MaxDate = today.AddDays(currentSettings.FileLinkMaxExpirationDaysResolved.Value);

            this.dtSelect.MinDate = today;

			this.requireAuthentication.Checked = currentSettings.FileLinkDefaultRequireAuthenticationResolved;

			this.requireAuthenticationEnabled = currentSettings.FileLinkCanChangeRequireAuthenticationResolved;
            this.requireAuthentication.Enabled = requireAuthenticationEnabled;

			dtSelect.Enabled = currentSettings.FileLinkCanChangeExpirationResolved;

			this.passwordEnabled = currentSettings.EnablePasswordOnFileLinkResolved;
			// Hides the password row and adds a flow break after requireAuthentication in its
			// place.
			if (!this.passwordEnabled)
			{
				this.PasswordPanel.Visible = false;
				this.flowLayoutPanelMain.SetFlowBreak(requireAuthentication, true);
			}

			lblFileName.Text = item.Alias;
			this._sessionId = sessionId;

			// An item that already has an attachment id skips polling altogether.
			if (!string.IsNullOrEmpty(item.AttachmentId))
			{
				OnUploaded();
			}
			else
			{
				RunFetchUploadData();
			}
		}

		private void RunFetchUploadData()
		{
			// RunWorkerAsync throws while the worker is busy, so timer ticks that come during a
			// running poll are skipped.
			if (!bgUpload.IsBusy)
				bgUpload.RunWorkerAsync(_sessionId);
		}

		private void OnUploaded()
		{
			createFileLink.Enabled = !string.IsNullOrEmpty(_itemAttachmentId);
			isUploaded = true;
			pbUpload.Value = pbUpload.Maximum;

			UpdatedRefreshTimer();
		}

		private void UpdatedRefreshTimer()
		{
			// The timer, set to one second, keeps re-polling only while the upload queue logic
			// says the status can still change.
			tmrRefreshInfo.Enabled = UploadQueueLogic.NeedUpdateInfo(_item.UploadStatus);
		}

		/// <summary>
		/// Polls the session about once a second until the file's state is Succeeded or the loop
		/// cancels. step1eid follows the latest element id so that a cancel request names the
		/// current element. A reply with an empty session id is retried: retry goes 0, 1, 2 with a
		/// one-second sleep each time, and the fourth empty reply in a row cancels.
		/// </summary>
		private void bgWorker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
		{
			var ids = new Guid[] { (Guid)e.Argument };
			Guid step1eid = _elementId;
			bool isFinished = !true;
			int retry = 0;
			while (!isFinished && !e.Cancel)
			{
				UploadStatusSession status = new UploadStatusSession();
                MigrationUtils.Instance.ExecuteActionOnUploaderService(svc =>
				{
					// Cancellation is checked inside the service call so that CancelUpload reaches
					// the service before the loop stops.
					if (this.bgUpload.CancellationPending)
					{
						svc.CancelUpload(new Guid[] { step1eid });
						e.Cancel = true;
						return;
					}

					status = svc.QuerySessionStatus(ids).FirstOrDefault();
				});

				if (status.SessionId == Guid.Empty && retry++ < 3) Thread.Sleep(1000);
				else if (status.SessionId == Guid.Empty) { e.Cancel = true; return; }
				else
				{
					retry = 0;

					// Any reply that does not hold exactly one file ends the poll as cancelled.
					if (!e.Cancel && status.Files != null && status.Files.Length == 1)
					{
						UploadStatusFile s = status.Files[0];
						step1eid = s.ElementId;

						// For example, 512 of 2048 bytes gives 25; a BytesTotal of zero or less
						// reports 0 rather than dividing by zero.
						int progress = (s.BytesTotal <= 0) ? 0 : (int)(s.BytesUploaded * 100 / s.BytesTotal);
						this.bgUpload.ReportProgress(progress, s);

						switch (s.State)
						{
							case UploadingState.Succeeded:
								e.Result = s;
								isFinished = true;
								break;
							case UploadingState.Canceled:
								e.Cancel = true;
								break;
						}
						// This sleep also runs after Succeeded, so completion comes about one
						// second later.
						Thread.Sleep(1000);
					}
					else
						e.Cancel = true;
				}
			}
		}

		private void bgWorker_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
		{
			// Progress can arrive after the form is closed, so a disposed form ignores it.
			if (!IsDisposed)
			{
				try
				{
					if (e.ProgressPercentage >= 0)
					{
						this.pbUpload.Value = e.ProgressPercentage;
					}

					ShowUploadStatus((UploadStatusFile)e.UserState, false);
				}
				catch (Exception ex) { Utils.Trace(ex); }
			}
		}

		private void ShowUploadStatus(UploadStatusFile reportedStatus, bool isFinal)
		{
			// A status with a blank file name is ignored completely, even the final one, so
			// OnUploaded is not reached.
			if (!string.IsNullOrWhiteSpace(reportedStatus.FileName))
			{
				if (reportedStatus.State == UploadingState.Canceled)
				{
					// Sets canceled so that closing the form asks no more questions.
					pbUpload.Value = 100;
					canceled = true;
					lblFileName.BackColor = Color.Red;
					lblFileName.Text = Utils.Format(
						Properties.Resources.UnableToUploadFile, _item.Alias, reportedStatus.Error);
				}
				else if (!string.IsNullOrEmpty(reportedStatus.Error))
				{
					lblFileName.BackColor = Color.Yellow;
					lblFileName.Text = Utils.Format(
						Properties.Resources.ScanFileError, _item.Alias, reportedStatus.Error);
				}

				// Only the final status is stored, and only then is the file marked as uploaded.
				if (isFinal)
				{
                    UploadStatus = reportedStatus;
					OnUploaded();
				}
			}
		}

		private void bgWorker_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
		{
			if (!IsDisposed)
			{
				try
				{
					if (e.Error != null)
						ShowEx(e.Error);
					else if (!e.Cancelled)
					{
						// Result is set only on Succeeded; a cancelled run shows nothing.
						var statusFile = (UploadStatusFile)e.Result;
						if (statusFile != null)
							ShowUploadStatus(statusFile, true);
					}
				}
				catch (Exception ex) { Utils.Trace(ex); }
			}
		}

		/// <summary>
		/// An Indeterminate check state maps to null.
		/// </summary>
		private static bool? GetBoolTriState(CheckBox cb)
		{
			switch (cb.CheckState)
			{
				case CheckState.Unchecked: return false;
				case CheckState.Checked: return true;
				default: return null;
			}
		}

		private void OnCreateFileLink(bool inAction)
		{
			pbCreateLink.Visible = inAction;
			// The attachment id is checked first, so by the time Error is read UploadStatus is
			// non-null. A scan error keeps the button disabled.
			createFileLink.Enabled = !inAction && !string.IsNullOrEmpty(_itemAttachmentId) && string.IsNullOrEmpty(UploadStatus.Error);
		}

		private void cmdCreateFileLink_Click(object sender, EventArgs e)
		{
			string error = UploadStatus.Error;
			// When there is a scan error, the user must confirm with OK; any other answer stops
			// here without sending.
			if (!string.IsNullOrEmpty(error)
				&& MessageBox.Show(this,
					Utils.Format(Properties.Resources.ScanResultUploadedFilesWarning, Utils.Format(
						Properties.Resources.ScanFileError, _item.Alias, error)) + Environment.NewLine + Utils.Messages.DoYouWantToSendAnyway, Text,
					MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1) != DialogResult.OK)
				return;

			// RequireAuthentication is sent as null when the setting cannot be changed, and
			// Password as null when passwords are disabled; otherwise the password is trimmed.
			var args = new CreateFileLinkParameters
			{
				AttachmentId = _itemAttachmentId,
				Expiration = (DateTime)dtSelect.Value,
				FileLinkParameters = new FileLinkParameters
				{
					RequestDownloadReceipt = requireDownloadReceipt.Checked,
					RequireAuthentication = requireAuthenticationEnabled ? GetBoolTriState(requireAuthentication) : null,
					Password = passwordEnabled ? txtPassword.Text.Trim() : null
				}
			};

			bgCreateLink.RunWorkerAsync(args);

			// Disabling the button stops a second RunWorkerAsync on the busy worker.
			OnCreateFileLink(true);
		}

		private void bgCreateLink_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
		{
            MigrationUtils.Instance.ExecuteActionOnUploaderService(s =>
            {
                e.Result = s.CreateFileLinkUrl((CreateFileLinkParameters)e.Argument);
            });
		}

		private void ShowEx(Exception ex)
		{
			FormUtils.ShowEx(this, ex);
		}

		private void bgCreateLink_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
		{
			try
			{
				if (IsDisposed)
					return;

				OnCreateFileLink(false);

				if (e.Error != null)
					ShowEx(e.Error);
				else
				{
					string url = e.Result as string;
					Uri u;
					// Only an absolute URL is shown; after that, Enter activates copyLink instead
					// of createFileLink.
					if (url != null && Uri.TryCreate(url, UriKind.Absolute, out u))
					{
						AcceptButton = copyLink;
						copyLink.Enabled = true;
						txtUrl.Text = url;
					}
					else
					{
						copyLink.Enabled = false;
						AcceptButton = createFileLink;
					}
				}
			}
			catch (Exception ex) { Utils.Trace(ex); }
		}

		private void cmdCopy_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			try
			{
				BasicFormUtils.SetClipboardText(txtUrl.Text);
				// The confirmation tooltip stays for 15 seconds.
				toolTip.Show(Utils.Messages.LinkCopiedToClipboard, copyLink, 15000);
				linkCopied = true;
			}
			catch (Exception ex)
			{
				ShowEx(ex);
			}
		}

		private void cmdCancel_Click(object sender, EventArgs e)
		{
			DialogResult = DialogResult.Cancel;
			Close();
		}

		private void frmFileLink_FormClosing(object sender, FormClosingEventArgs e)
		{
			// Prompts appear only when the user closes the form or the close reason is unknown;
			// other reasons just stop the poller below.
			if (e.CloseReason == CloseReason.None
				|| e.CloseReason == CloseReason.UserClosing)
			{
				if (!canceled)
				{
					// While the upload runs, closing is always refused; confirming only requests
					// cancellation, and the form stays open.
					if (!isUploaded && bgUpload.IsBusy)
					{
						e.Cancel = true;
						if (MessageBox.Show(this,
									Utils.Messages.AbortUploadingFileQuestion, Text,
									MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.OK
							&& bgUpload.IsBusy)
						{
							bgUpload.CancelAsync();
						}
					}
					else if (!linkCopied
						&& !string.IsNullOrEmpty(_itemAttachmentId)
						&& MessageBox.Show(
							this, Utils.Messages.ClipboardNotSetWithLinkQuestion, Text,
							MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
						e.Cancel = true;
				}

				// The poller is stopped whenever the close goes ahead.
				if (!e.Cancel && bgUpload.IsBusy)
				{
					bgUpload.CancelAsync();
				}
			}
		}

		private void tmrRefreshInfo_Tick(object sender, EventArgs e)
		{
			// Polls again if no poll is running, then decides whether the timer should keep going.
			RunFetchUploadData();

			UpdatedRefreshTimer();
		}
		#endregion
	}
}
