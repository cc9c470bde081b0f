using SelveNor.Wcf;
using SelveNor.Uploads;
using System.Windows.Forms;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Drawing;
using System.ComponentModel;

namespace SelveNor {
    /// <summary>
    /// Base class for upload service behavior: matching sessions, files, etc.
    /// </summary>
    public class UploaderServiceCommonBase : IDisposable {

        #region Props

        /// <summary>
        /// The max wait for the SendMessageAndWait operation.
        /// 
        /// This is the max amount of time the message is allowed to send. Once the message
        /// is sent, further background uploads may occur after this method returns.
        /// </summary>
        public TimeSpan SendMessageTimeout { get; set; } =
            Properties.Settings.Default.SendMessageTimeout;

        /// <summary>
        /// Last operation against this service instance. Can be used to determine
        /// whether idle or in use and track last time the service was used.
        /// </summary>
        public DateTime? LastOperation { get; private set; }

        /// <summary>
        /// Upload queue logics implementation class.
        /// </summary>
        public UploadQueueLogic Logic => qLogic;
        #endregion

        #region Members 

        readonly EventHandlerList events = new();
        /// <summary>
        /// Each event is stored in the EventHandlerList under its own static key object, so this
        /// key must stay unique per event and shared by add, remove and fire.
        /// </summary>
        static readonly object OnAfterQueueSendKey = new();

        /// <summary>
        /// The underlying queue implementation.
        /// </summary>
        private readonly UploadQueueLogic qLogic = new();
        #endregion

        #region Service Commands

        /// <summary>
        /// Cancels the uploads of the given elements.
        /// </summary>
        /// <param name="elementIds"></param>
        public void CancelUpload(Guid[] elementIds) {
            SetLastOperation();
            Utils.TaskWait(qLogic.CancelItemsAsync(elementIds));
        }

        /// <summary>
        /// Returns the version of the running application.
        /// </summary>
        /// <param name="clientVersion"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public string VerifyVersion(string clientVersion, string parameters) {
            SetLastOperation();
            return Utils.EnvironmentInfo.AppVersion.ToString();
        }

        /// <summary>
        /// Cancels the given sessions.
        /// </summary>
        /// <param name="sessionIds"></param>
        public void CancelSessions(Guid[] sessionIds) {
            qLogic.CancelSessions(sessionIds);
        }

        /// <summary>
        /// Refreshes the information held by the upload queue.
        /// </summary>
        public void RefreshInfo() {
            Utils.TaskWait(qLogic.RefreshInfoAsync());
        }

        /// <summary>
        /// Allows you to close the Upload Progress Service UI
        /// </summary>
        /// <param name="parentWindow">Parent window</param>
        public void CloseAllDialogs(NativeWindowInfo parentWindow) {
            SetLastOperation();

            // CloseAllDialogsInner must run on the UI thread. It is dispatched with false here,
            // while DisplayUploadProgressDialog passes true.
            UiHelperWinFormBase.ExecuteOnForegroundThread(() =>
                CloseAllDialogsInner(parentWindow), false);
        }

        /// <summary>
        /// This method must be called on the UI thread.
        /// </summary>
        /// <param name="parentWindow"></param>
        private static void CloseAllDialogsInner(NativeWindowInfo parentWindow) {
            // The host factory is created on every call, and every host it returns for the parent
            // is hidden.
            var hosts = ClassFactory.Instance.CreatePolicy
                    <IUIHostFactory>().GetAllHosts(parentWindow);

            foreach (var host in hosts)
                host.HideUI();
        }

        /// <summary>
        /// Displays the Upload Progress UI in a non-modal way.
        /// </summary>
        /// <param name="parentWindow"></param>
        /// <param name="options">If this parameter is null, the dialog is ALWAYS hidden - no matter what filter options are supplied.
        /// The only alternative is to use CloseAllDialogs if you want to explicitly hide a dialog.</param>
        /// <returns>Returns the window info of the shown dialog, or null.</returns>
        public NativeWindowInfo DisplayUploadProgressDialog(NativeWindowInfo parentWindow, UploadFilterOptions options) {
            NativeWindowInfo uploadProgressInfo = null;

            // by default hide dialog if no options are provided.
            bool needHide = options == null;
            // The pending-item check runs on the calling thread, before the switch to the UI
            // thread. With AllowShowEmpty set, the dialog is shown even when nothing matches.
            if (options != null) {
                if (!options.AllowShowEmpty) {
                    // Hide the dialog if no pending item matches the filter options.
                    var matchingItems = Logic
                        .GetPendingItems()
                        .Any(i => i.IsMatch(options));

                    if (!matchingItems) needHide = true;
                }
            }

            UiHelperWinFormBase.ExecuteOnForegroundThread(() => {
                var host = ClassFactory
                    .Instance.CreatePolicy<IUIHostFactory>()
                        .PickHost(parentWindow, "SelveNor.UploadProgressDialog", options != null);

                if (host != null) {
                    // needHide was computed on the calling thread and is read here on the UI
                    // thread. It is captured, not recomputed.
                    if (needHide) {
                        host.HideUI();
                    }
                    else {
                        // The filter options go onto the host before ShowUI, so the dialog opens
                        // already filtered.
                        FormUtils.SetOptions(host, options);
                        uploadProgressInfo = host.ShowUI(new UIHostParameters() {
                            ParentWindow = parentWindow,
                            IsModal = false
                        });
                    }
                }
            }, true);


            // The lambda assigns this variable, so it only holds the shown window if the delegate
            // has run before ExecuteOnForegroundThread returns. It stays null when the dialog is
            // hidden or no host is found.
            return uploadProgressInfo;
        }

        public void ReleaseSession(Guid id) {
            Utils.TaskWait(qLogic.ReleaseAsync(id));
        }

        #region Start/Stop Service
        public void Start() {
            qLogic.Start();
        }

        /// <summary>
        /// Managed resources are released only when called through Dispose(). Both the queue logic
        /// and the event list are released, so no handler can fire after disposal.
        /// </summary>
        protected virtual void Dispose(bool isDisposing) {
            if (isDisposing) {
                qLogic.Dispose();
                events.Dispose();
            }
        }
        public void Dispose() {
            Dispose(true);
            // No finalizer is declared here. Derived classes that add one get their finalization
            // suppressed after an explicit Dispose.
            GC.SuppressFinalize(this);
        }
        #endregion

        /// <summary>
        /// Removes an attachment. Supply a sessionID to only remove for a 
        /// specific session. Supply a id and null/empty for a session to remove
        /// it from all sessions.
        /// </summary>
        /// <param name="request"></param>
        public void RemoveAttachments(RemoveAttachmentsRequest request) {
            Utils.TaskWait(qLogic.DeleteAttachmentsAsync(
                request.SessionIds, request.AttachmentIds, request.ElementIds));
        }

        /// <summary>
        /// Trims a specific set of attachments from a session.
        /// 
        /// Use this rather than RemoveAttachments if you're removing attachments and
        /// you are getting paths via the Attachments list.
        /// </summary>
        /// <param name="sessionId"></param>
        /// <param name="elementIds"></param>
        public void TrimSessionAttachments(Guid sessionId, Guid[] elementIds) {
            Utils.TaskWait(qLogic.TrimSessionAttachmentsAsync(sessionId, elementIds));
        }

        /// <summary>
        /// Sends a session for the purposes of sending an email. Optionally sends an actual email
        /// after the uploads have completed.
        /// </summary>
        /// <param name="sessionId"></param>
        /// <param name="messageInfo">Email data - recipients, etc.</param>
        /// <param name="uploadOptions">Uploader options and info relating to session and email</param>
        /// <param name="actualSendEmail">Determines whether a `SendMail` command is sent to backend once uploads are complete.</param>
        public bool SendMessage(Guid sessionId, SendMessageInfo messageInfo, UploadOptions uploadOptions, bool actualSendEmail) {
            SetLastOperation();

            // This changes the caller's UploadOptions object in place. Asking for a real send with
            // mode None turns it into Always, so recipients are notified.
            if (actualSendEmail && uploadOptions.NotifyRecipientMode == NotifyRecipientMode.None)
                uploadOptions.NotifyRecipientMode = NotifyRecipientMode.Always;

            // Do it with a slight hack to ensure that the event doesn't fire for
            // failed messages.
            var error = false;
            // The flag lets the finally block tell a normal return from a thrown one. The event
            // fires for every call that returns, whether the result is true or false, and never
            // when QueueSend throws.
            try {
                return (qLogic.QueueSend(sessionId, messageInfo, uploadOptions, null, null) != null);
            }
            catch {
                error = true;
                throw;
            }
            finally {
                if (!error)
                    FireAfterQueueSend();
            }
        }

        /// <summary>
        /// When the message has been sent into the upload queue, an event is routed
        /// that indicates the message has been sent for backend processing. This doesn't indicate
        /// that the backend has received the message or that uploads are complete. It only means that the message
        /// been sent off into the background.
        /// </summary>
        public event EventHandler OnAfterQueueSend {
            add => events.AddHandler(OnAfterQueueSendKey, value);
            remove => events.RemoveHandler(OnAfterQueueSendKey, value);
        }

        void FireAfterQueueSend() {
            var dlg = (EventHandler)events[OnAfterQueueSendKey];
            // The list holds one combined delegate, so every subscriber runs in order.
            // DynamicInvoke wraps a handler's exception in TargetInvocationException, and in
            // SendMessage that exception escapes from the finally block after the queue call has
            // already succeeded.
            dlg?.DynamicInvoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Sends an email message using previous uploaded attachments and a new list of attachments to add.
        /// </summary>
        /// <param name="sessionId">Session to send message for</param>
        /// <param name="fileSources">New files to upload for this message</param>
        /// <param name="fullListOfAttachments">Full list of files from a previous session - required to know which attachments go with a message.</param>
        /// <param name="messageInfo">Email data - recipients, subject and message, etc.</param>
        /// <param name="uploadOptions">Email options for options like LockAttachments, AddPasswordToMail etc.</param>
        /// <param name="actualSendEmail">Determines whether a `SendMail` command is sent to backend once uploads are complete.</param>
        /// <returns></returns>
        public bool SendMessageAndWait(Guid sessionId,
            FileSourceInfo[] fileSources, ResendFileInfo[] fullListOfAttachments,
            SendMessageInfo messageInfo, UploadOptions uploadOptions,
            bool actualSendEmail) {

            SetLastOperation();

            // Same in-place upgrade of NotifyRecipientMode as in SendMessage.
            if (actualSendEmail && uploadOptions.NotifyRecipientMode == NotifyRecipientMode.None)
                uploadOptions.NotifyRecipientMode = NotifyRecipientMode.Always;

            var handle = qLogic.QueueSend(sessionId,
                messageInfo, uploadOptions,
                fileSources, fullListOfAttachments);

            // The event fires before the wait, once the message is queued, whether or not the
            // uploads later finish in time.
            FireAfterQueueSend();

            // A null handle returns false without waiting. A timeout also returns false, but the
            // queued uploads keep running in the background after this returns.
            return handle != null && handle.WaitOne(SendMessageTimeout);
        }

        /// <summary>
        /// This method allows you to send create a new session with the new files.
        /// </summary>
        /// <param name="sessionId"></param>
        /// <param name="files"></param>
        /// <param name="fullListOfAttachments"></param>
        /// <returns></returns>
        public bool SynchronizeAttachments(Guid sessionId, FileSourceInfo[] files,
            ResendFileInfo[] fullListOfAttachments) {

            return qLogic.SynchronizeAttachments(sessionId, false, files, fullListOfAttachments);
        }


        /// <summary>
        /// Uploads the files that are passed to this method. 
        /// 
        /// After a successful upload (and optional security verification) the user is prompted with an email screen. Once the upload has been verified
        /// the files are attached to the email and the email can be sent.
        /// </summary>
        /// <param name="sessionInfo"></param>
        public Guid[] Upload(UploadSessionInfo sessionInfo) {
            SetLastOperation();
            // UploadAttachments stamps LastOperation again, which only moves the same timestamp
            // forward.
            return UploadAttachments(sessionInfo.SessionInfo, 
                sessionInfo.Files, sessionInfo.ResendFiles);
            
        }

        /// <summary>
        /// This method uploads the files passed without creating or displaying
        /// an email dialog. This method is really only for very specific craften
        /// implementations and scenario and few callers should use this method.
        /// </summary>
        /// <param name="sessionInfo"></param>
        /// <param name="files"></param>
        /// <param name="resendFiles"></param>
        public Guid[] UploadAttachments(SessionInfo sessionInfo,
            FileSourceInfo[] files, ResendFileInfo[] resendFiles) {

            SetLastOperation();


            // Entries are appended in input order, so the returned ids line up with files followed
            // by resendFiles.
            var list = new List<UploadInitializedStatusFile>();
            UploadAttachments(list, null, sessionInfo, files, resendFiles);


            List<Guid> ids = new();
            foreach (var f in list) {
                ids.Add(f.ElementId);
            }

            return ids.ToArray();
        }

        /// <summary>
        /// Uploads the files passed and returns the initial status of each file.
        /// </summary>
        /// <param name="sessionInfo"></param>
        /// <param name="files"></param>
        /// <param name="resendFiles"></param>
        /// <returns></returns>
        public UploadInitializedStatusFile[] UploadAttachmentsWithStatus(SessionInfo sessionInfo,
            FileSourceInfo[] files, ResendFileInfo[] resendFiles) {

            var list = new List<UploadInitializedStatusFile>();
            UploadAttachments(list, null, sessionInfo, files, resendFiles);

            return list.ToArray();
        }

        /// <summary>
        /// Lets you determine whether the file(s) have been uploaded inside of the background
        /// upload service.
        /// </summary>
        /// <param name="fileIds"></param>
        /// <returns></returns>
        public UploadStatusFile[] QueryFileStatus(Guid[] fileIds) {
            return qLogic.QueryFileStatus(fileIds);
        }

        public SelveNor.Wcf.UploadStatusSession[] QuerySessionStatus(Guid[] sessionIds) {
            SetLastOperation();
            return Utils.TaskResult(qLogic.QuerySessionStatusAsync(sessionIds));
        }

        /// <summary>
        /// Partial implementation of uploading process
        /// </summary>
        /// <param name="l">result</param>
        /// <param name="fileitems">can be null if not need us - collects target list of FileItems for other internal business logic</param>
        /// <param name="sessionInfo"></param>
        /// <param name="files"></param>
        /// <param name="resendFiles"></param>
        void UploadAttachments(List<UploadInitializedStatusFile> l, List<FileItem> fileitems,
            SessionInfo sessionInfo, FileSourceInfo[] files, ResendFileInfo[] resendFiles) {


            // At least one list is required. Either may be null alone, and the exception names
            // files even when both are missing.
            if (files == null && resendFiles == null) {
                throw new ArgumentNullException(nameof(files));
            }

            // The session is looked up from sessionInfo. The true argument is passed on every
            // upload path.
            var session = qLogic.GetSession(sessionInfo, true);
            if (files != null) {
                var resumeQ = false;
                foreach (var file in files) {
                    // The path and ElementId are written to the trace for every file.
                    Utils.TraceInformation("Adding file " + file.FilePath + " with " + file.ElementId.ToString());

                    // A null FileItem means the file was not added. Its status entry carries only
                    // the path, so its ElementId stays Guid.Empty, and the Guid[] from
                    // UploadAttachments holds Guid.Empty at that position.
                    var fitem = session.AddFile(file.FilePath, file.ElementId);
                    if (fitem == null) {
                        l?.Add(new UploadInitializedStatusFile() {
                            SourceFilePath = file.FilePath
                        });

                        continue;
                    }

                    fitem.Alias = file.Alias;
                    fileitems?.Add(fitem);
                    l?.Add(new UploadInitializedStatusFile() {
                        SourceFilePath = file.FilePath,
                        ElementId = fitem.ElementId,
                        Error = fitem.ErrorMessage,
                        State = fitem.State
                    });

                    // The queue is resumed once, after the loop, and only if at least one file was
                    // actually added.
                    resumeQ = true;
                }

                if (resumeQ) qLogic.ResumeQueue();
            }

            if (resendFiles != null) {
                // Entries for resent files carry only an ElementId. They come after all new-file
                // entries, so result order is new files first, then resent files.
                var ids = session.AddFiles(resendFiles);
                if (l != null) {
                    foreach (var id in ids) {
                        l.Add(new UploadInitializedStatusFile() {
                            ElementId = id
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Validates recipient email addresses via web service call
        /// </summary>
        /// <param name="recipients"></param>
        /// <returns></returns>
        public string[] ValidateRecipients(string[] recipients) {
            return Utils.TaskResult(qLogic.ValidateRecipientsAsync(recipients));
        }

        public Guid CreateFileLinkSession(FileSourceInfo[] files, object status) {

            if (files == null)
                throw new ArgumentNullException(nameof(files));

            // Only a Point is used as the link position. Any other status value, including null,
            // leaves the position unset.
            Point? p = null;
            if (status is Point point) p = point;

            var fitems = new List<FileItem>();

            // Every call makes a new session with a fresh id. The post-upload dialog is
            // suppressed, because links are shown instead.
            var sessionInfo = new SessionInfo() {
                ShowDialog = DialogAfterUpload.NeverShow,
                SessionId = Guid.NewGuid()
            };
            // No status list is collected here. fitems receives only files that were accepted, so
            // rejected paths get no link.
            UploadAttachments(null, fitems, sessionInfo, files, null);

            // One link is shown per accepted file, all sharing the same session.
            foreach( var f in fitems ) {
                FormUtils.ShowFileLink(sessionInfo, f, p);
            }

            return sessionInfo.SessionId;
        }

        public string CreateFileLinkUrl(CreateFileLinkParameters parameters) {
            return Utils.TaskResult(qLogic.CreateFileLinkUrlAsync(parameters));
        }

        #endregion

        #region Helper Methods
        /// <summary>
        /// Notes a timestamp for the last operation that was performed. This allows
        /// our host applications decide when to shut down the service if the service
        /// is otherwise idle and the host instance wants shut down.
        /// </summary>
        protected void SetLastOperation() {
            // The stamp is in UTC, so idle checks must compare it against DateTime.UtcNow, not
            // local time.
            LastOperation = DateTime.UtcNow;
        }

        public void Ping() {
            SetLastOperation();
        }

        /// <summary>
        /// Determines if the UI should be visible. If there's nothing to upload
        /// the UI will exit out and not be visible.
        /// </summary>
        /// <returns></returns>
        public virtual bool ShowInterface() { return false; }

        #endregion
    }
}
