/*
 * Sends a message with uploaded attachments through a remote uploader. RunAsync checks the
 * recipients while it reconciles the local file snapshot with the server's upload session, then
 * asks the server to send and polls until the session completes. Reconciliation uploads missing
 * files, cancels unwanted server files, and re-uploads outdated ones after their cancellation
 * finishes. Polling repeats a session scan about every half second until it succeeds, throws, or
 * the token is cancelled. The shared UploadAttachmentData carries the session id, which catch-up
 * may replace before sending, and receives the server's footnote at the end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SelveNor.Uploads;
using SelveNor.Wcf;

namespace SelveNor
{
    internal class UploadAttachmentsWorker
    {
        /// <summary>
        /// Shared with the caller: CatchUpWithAttachmentsAsync may assign a new SessionId, and
        /// CheckEmailIsSent writes the Footnote back into it.
        /// </summary>
        private readonly UploadAttachmentData uploadData;
        private readonly UploadStatusFile[] _files;
        private readonly UploadFileProcessor _uploadProcessor;
        private readonly OutlookItemPreferences _preferences;
        private readonly CancellationToken _cancellationToken;

        public UploadAttachmentsWorker(
            CancellationToken cancellationToken,
            UploadAttachmentData data,
            OutlookItemPreferences preferences,
            UploadFileProcessor uploadProcessor,
            IEnumerable<UploadStatusFile> files)
        {
            _cancellationToken = cancellationToken;
            uploadData = data;
            _preferences = preferences;
            _uploadProcessor = uploadProcessor;
            // Copied into an array once, so later changes to the caller's sequence are not seen
            // here.
            _files = files.ToArray();
        }



        private async Task ValidateRecipientsInnerAsync()
        {
            // Each address appears once because AllRecipients is deduplicated. Any returned
            // messages become one exception whose text joins them by newline, with one inner
            // exception per message.
            string[] errors = await UploaderExecutor.ExecuteWithUploaderAndRethrow(uploader => uploader.ValidateRecipients(uploadData.AllRecipients.ToArray()));
            if (errors != null && errors.Length > 0)
            {
                throw new SelveNor.TransparentException(string.Join(Environment.NewLine, errors),
                    new AggregateException(errors.Select(e => new SelveNor.TransparentException(e))));
            }
        }

        private static string CreateErrorMessage(UploadStatusFile checkFile)
        {
            // Formats with the invariant culture, so the text does not depend on the user's locale
            // settings.
            return string.Format(CultureInfo.InvariantCulture, Utils.Messages.ErrorMessageMask, checkFile.FileName,
                checkFile.Error);
        }

        private static ResendFileInfo ToResendFileInfo(UploadStatusFile fileInfo)
        {
            // Unlike the mapping in SendEmailAsync, this one leaves CreatedAt unset.
            return new ResendFileInfo
                {AttachmentId = fileInfo.AttachmentId, Alias = fileInfo.FileName, FileSize = fileInfo.BytesTotal};
        }

        private async Task CatchUpWithAttachmentsAsync()
        {
            var sessions = await UploaderExecutor.ExecuteWithUploaderAndRethrow(uploader => uploader.QuerySessionStatus(new[] { uploadData.SessionId }));
            // When the query returns null or an empty list, session has no value, and every local
            // file counts as a new upload.
            UploadStatusSession? session = sessions?.FirstOrDefault();


            UploadStatusFile[] uploadSessionFiles = null;
            // Keyed by ElementId and AttachmentId. A duplicate key keeps the last file, and files
            // with an empty id stay out of that map.
            var fileIdsToUpload = new Dictionary<Guid, UploadStatusFile>();
            var attachmentIdsToUpload = new Dictionary<string, UploadStatusFile>();
            var reUploads = new List<FileSourceInfo>();
            var toResend = new List<ResendFileInfo>();
            foreach (UploadStatusFile fileInfo in _files)
            {
                if (fileInfo.ElementId != Guid.Empty)
                    fileIdsToUpload[fileInfo.ElementId] = fileInfo;
                if (!string.IsNullOrEmpty(fileInfo.AttachmentId))
                    attachmentIdsToUpload[fileInfo.AttachmentId] = fileInfo;
                toResend.Add(ToResendFileInfo(fileInfo));
            }



            var toDeleteIds = new HashSet<Guid>();
            if (session.HasValue)
            {
                // Once a session has moved past Initial, its files are not reused. A fresh id is
                // taken and the server's file list is ignored, so every local file is uploaded
                // again under the new id.
                if (session.Value.Status != UploadStatusSessionStatus.Initial)
                {
                    Trace.WriteLine(Utils.Format(
                        "Upload session restarted: session {0} has upload status {1} before files are sent",
                        session.Value.SessionId, session.Value.Status));
                    uploadData.SessionId = Guid.NewGuid();
                }
                else
                {
                    uploadSessionFiles = session.Value.Files;
                }

                if (uploadSessionFiles != null)
                {
                    var uploadFailures = new List<string>();
                    foreach (UploadStatusFile checkFile in uploadSessionFiles)
                    {
                        // Per server file: an outdated one is cancelled and re-uploaded from the
                        // server's SourcePath. One with an error is reported. One the local
                        // snapshot still has is dropped from the pending uploads, and one it lacks
                        // is cancelled.
                        if (checkFile.FileUploadVerificationResult == FileUploadVerificationResult.OutdatedRetry)
                        {
                            fileIdsToUpload.Remove(checkFile.ElementId);
                            toDeleteIds.Add(checkFile.ElementId);
                            reUploads.Add(new FileSourceInfo(checkFile.SourcePath, checkFile.ElementId)
                                {Alias = checkFile.FileName});
                        }
                        else if (!string.IsNullOrEmpty(checkFile.Error))
                            uploadFailures.Add(CreateErrorMessage(checkFile));
                        else if (!fileIdsToUpload.Remove(checkFile.ElementId))
                            toDeleteIds.Add(checkFile.ElementId);
                        // An attachment the server already has no longer needs resending. Example:
                        // local files A and B, and the server holds only A: only B is uploaded.
                        if (!string.IsNullOrEmpty(checkFile.AttachmentId))
                            attachmentIdsToUpload.Remove(checkFile.AttachmentId);
                    }

                    // All per-file errors are gathered first, so one exception reports every
                    // failed file together.
                    if (uploadFailures.Any())
                        throw SelveNor.TransparentException.Create(uploadFailures);
                }
            }



            FileSourceInfo[] newUploads = null;
            // toResendArr is only sent together with new uploads. When no new upload remains, no
            // upload call is made at all.
            if (fileIdsToUpload.Count > 0)
                newUploads = fileIdsToUpload.Values.Select(f =>
                    new FileSourceInfo(f.SourcePath, f.ElementId) {Alias = f.FileName}).ToArray();
            ResendFileInfo[] toResendArr = null;
            if (attachmentIdsToUpload.Count > 0)
                toResendArr = attachmentIdsToUpload.Values.Select(a => ToResendFileInfo(a)).ToArray();

            // Finished placeholder tasks let the single Task.WhenAll below cover any mix of the
            // three optional steps.
            Task task1 = Task.FromResult<object>(null);
            var uploadSession = new SessionInfo
                {SessionId = uploadData.SessionId, ShowDialog = DialogAfterUpload.NoDialog, ZipFiles = false};
            if (newUploads != null)
                task1 = UploaderExecutor.ExecuteWithUploaderAndRethrow(s =>
                    (s.UploadAttachments(uploadSession, newUploads?.ToArray(), toResendArr?.ToArray())));

            Task task2 = Task.FromResult<object>(null);
            if (toDeleteIds.Any())
                task2 = _uploadProcessor.ExecuteWithUploader(s => s.CancelUpload(toDeleteIds.ToArray()));

            var task3 = Task.CompletedTask;
            if (reUploads.Any())
                task3 = task2.ContinueWith(t => UploaderExecutor.ExecuteWithUploaderAndRethrow(s => s.UploadAttachments(uploadSession, reUploads.ToArray(), null)), TaskContinuationOptions.OnlyOnRanToCompletion).Unwrap();

            await Task.WhenAll(task1, task2, task3);

            // The uploads started above are only requested here, so completion is polled from the
            // server.
            await WaitUntilAllAttachmentsAreUploadedAsync();
        }

        /// <summary>
        /// Checks the session on the server against the condition checkSession.
        /// </summary>
        private async Task<bool> ScanForFailedAttachmentsAsync(Func<UploadStatusSession, bool> checkSession)
        {
            // Read once, so a session id replaced during the scan does not change which session is
            // checked.
            Guid sessionId = uploadData.SessionId;
            // Without a predicate the scan starts optimistic, and only a pending file can make it
            // fail. With a predicate, the predicate's answer decides unless a pending file
            // overrides it.
            var success = checkSession == null;
            var uploadExceptions = new List<string>();
            var anySession = false;

            if (sessionId != Guid.Empty)
            {
                var statusSessions = await UploaderExecutor.ExecuteWithUploaderAndRethrow(
                    s => s.QuerySessionStatus(new[] {sessionId}));
                if (statusSessions != null)
                    foreach (UploadStatusSession statusSession in statusSessions)
                    {
                        // Sessions with other ids in the reply are skipped.
                        if (statusSession.SessionId == sessionId)
                        {
                            // A batch error ends polling at once by throwing.
                            if (statusSession.Status == UploadStatusSessionStatus.BatchError)
                                throw RemoteStorageUploadException.Create(statusSession.BatchError);
                            anySession = true;

                            if (checkSession != null)
                                success = checkSession(statusSession);

                            if (statusSession.Files != null)
                            {
                                foreach (UploadStatusFile statusFile in statusSession.Files)
                                {
                                    // A file still waiting for its AttachmentId keeps the scan
                                    // unfinished, unless it already ended in Error or Canceled.
                                    if (string.IsNullOrEmpty(statusFile.AttachmentId) && statusFile.State != UploadingState.Error && statusFile.State != UploadingState.Canceled)
                                    {
                                        success = false;
                                        // In upload-wait mode the scan stops at the first pending
                                        // file, so errors on later files are only gathered on a
                                        // later pass.
                                        if (checkSession == null)
                                            return success;
                                    }
                                    if (!string.IsNullOrEmpty(statusFile.Error))
                                        uploadExceptions.Add(CreateErrorMessage(statusFile));
                                }
                            }
                        }
                    }
            }

            if (uploadExceptions.Any())
                throw RemoteStorageUploadException.Create(uploadExceptions);

            // When no matching session was found, the scan reports success in either mode, so the
            // caller stops polling.
            if (!anySession && checkSession != null)
                return true;
            return success;
        }

        private Task WaitUntilAllAttachmentsAreUploadedAsync()
        {
            return WaitForCompletionOfActionAsync(() => ScanForFailedAttachmentsAsync(null));
        }


        private async Task WaitForCompletionOfActionAsync(Func<Task<bool>> innerTaskFactory)
        {
            while (true)
            {
                _cancellationToken.ThrowIfCancellationRequested();
                // The delay starts before the scan, so a scan slower than 500 ms is followed at
                // once by the next one. Cancellation ends the wait through this delay or the check
                // above.
                Task taskWait = Task.Delay(500, _cancellationToken);

                bool success = await innerTaskFactory();
                if (success)
                    break;

                // The result of a scan that failed is not retried here: an exception from the scan
                // ends the loop.
                await taskWait;
            }
        }

        private Task WaitUntilEmailIsSent()
        {
            return WaitForCompletionOfActionAsync(() =>
                ScanForFailedAttachmentsAsync(CheckEmailIsSent));
        }

        /// <summary>
        /// Completion copies the server's footnote into the shared data, where it is visible once
        /// WaitUntilEmailIsSent returns.
        /// </summary>
        private bool CheckEmailIsSent(UploadStatusSession session)
        {
            if (session.Status == UploadStatusSessionStatus.Completed)
            {
                uploadData.Footnote = session.Footnote;
                return true;
            }
            return false;
        }

        public async Task RunAsync()
        {
            // Both start before either is awaited, so validation and reconciliation run at the
            // same time. Task.WhenAll rethrows the first failure after both have finished.
            Task valTask = ValidateRecipientsInnerAsync();
            Task catchUpTask = CatchUpWithAttachmentsAsync();

            await Task.WhenAll(valTask, catchUpTask);

            // A false reply from the server is treated as a cancelled send and reported with a
            // localized message.
            if (!(await SendEmailAsync()))
                throw new SelveNor.TransparentException(Utils.LocalizeString(Messages.SEND_MESSAGE_Canceled));

            // Sending is only requested above, so the loop polls until the session reports
            // Completed.
            await WaitUntilEmailIsSent();
        }

        private Task<bool> SendEmailAsync()
        {
            return UploaderExecutor.ExecuteWithUploaderAndRethrow(
                s => s.SendMessageAndWait(uploadData.SessionId,
                    _files?.Where(f => string.IsNullOrEmpty(f.AttachmentId) && f.ElementId != Guid.Empty)
                        .Select(f => new FileSourceInfo(f)).ToArray(),
                    _files?.Where(f => !string.IsNullOrEmpty(f.AttachmentId))
                        .Select(f => new ResendFileInfo
                        {
                            AttachmentId = f.AttachmentId,
                            Alias = f.FileName,
                            CreatedAt = f.UploadFinished,
                            FileSize = f.BytesTotal
                        }).ToArray(),
                    new SendMessageInfo
                    {
                        HtmlBody = uploadData.HtmlBody,
                        Subject = uploadData.Subject,
                        Sender = _preferences.Sender ?? uploadData.Sender,
                        RecipientsTo = uploadData.GetRecipientList(RecipientType.To).ToArray(),
                        RecipientsCc = uploadData.GetRecipientList(RecipientType.Cc).ToArray(),
                        RecipientsBcc = uploadData.GetRecipientList(RecipientType.Bcc).ToArray()
                    },
                    new UploadOptions
                    {
                        ExpiresAfterDownloads = _preferences.ExpiresAfterDownloads,
                        ExpiresAt = DateTime.Today.AddDays(_preferences.ExpiresAfterDays),
                        NotifyRecipientMode = NotifyRecipientMode.NoNotify,
                        PrivateMessage = _preferences.PrivateMessageMode,
                        // UploadOptions names this member SecureOptions
                        SecureOptions = _preferences.ResolveSelectedSecureOption()
                    }, false));
        }
    }
}
