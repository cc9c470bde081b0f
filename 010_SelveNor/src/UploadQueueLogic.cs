using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SelveNor.Fta;
using SelveNor.Uploads;
using SelveNor.Wcf;

namespace SelveNor
{
    /// <summary>
    /// The upload queue behind the uploader service: sessions of files (<see cref="SessionElement"/>)
    /// uploaded one file at a time by <see cref="Fta.UploaderWorker"/> on a background thread, then sent
    /// as a message when send info has been queued. The last queue created is <see cref="Instance"/>.
    /// </summary>
    public sealed class UploadQueueLogic : IDisposable
    {
        private readonly List<SessionElement> sessions = new List<SessionElement>();
        private readonly AutoResetEvent wakeUp = new AutoResetEvent(false);
        private readonly object workerLock = new object();
        private Thread queueThread;
        private volatile bool disposed;
        private UploaderWorker uploaderWorker;
        private IFileItemMetadataProcessorFactory metadataFactory;

        public UploadQueueLogic()
        {
            Instance = this;
        }

        public static UploadQueueLogic Instance { get; private set; }

        /// <summary>Raised on the UI thread (when one is installed) after files or sessions change state.</summary>
        public event EventHandler QueueStatusChanged;

        /// <summary>
        /// True while an uploaded file still waits for the server to finish processing it (virus scan,
        /// processing), so its status is worth asking for again.
        /// </summary>
        public static bool NeedUpdateInfo(UploadStatusFile status)
        {
            return status != null && !string.IsNullOrEmpty(status.AttachmentId) && !status.IsFinalized;
        }

        /// <summary>The worker all queue requests go through; created on first use over the shared class factory.</summary>
        public UploaderWorker UploaderWorker
        {
            get
            {
                lock (workerLock)
                {
                    return uploaderWorker ?? (uploaderWorker = new QueueUploaderWorker(new Uploader(ClassFactory.Instance)));
                }
            }
        }

        private IFileItemMetadataProcessorFactory MetadataFactory
        {
            get
            {
                lock (workerLock)
                {
                    return metadataFactory ?? (metadataFactory = ClassFactory.Instance.CreatePolicy<IFileItemMetadataProcessorFactory>());
                }
            }
        }

        /// <summary>Starts the background thread that works through the queue; later calls do nothing.</summary>
        public void Start()
        {
            lock (workerLock)
            {
                if (queueThread != null || disposed)
                {
                    return;
                }
                queueThread = new Thread(RunQueue) { IsBackground = true, Name = "SelveNor upload queue" };
                queueThread.Start();
            }
        }

        /// <summary>Wakes the queue thread so it picks up newly added files or send info at once.</summary>
        public void ResumeQueue()
        {
            if (!disposed)
            {
                wakeUp.Set();
            }
        }

        public void Dispose()
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            wakeUp.Set();
            queueThread?.Join(TimeSpan.FromSeconds(5));
            foreach (var session in TakeSessions(s => true))
            {
                ReleaseSession(session);
            }
            (metadataFactory as IDisposable)?.Dispose();
        }

        #region Queries

        /// <summary>One element per file of every session, with the state of its session.</summary>
        public IEnumerable<BatchElement> GetPendingItems()
        {
            var result = new List<BatchElement>();
            foreach (var session in Sessions)
            {
                var state = session.ElementState;
                foreach (var file in session.Files)
                {
                    result.Add(new BatchElement { FileItem = file, SessionId = session.SessionInfo.SessionId, BatchState = state, BatchError = session.BatchError });
                }
            }
            return result;
        }

        public SessionElement GetSession(Guid sessionId, bool create)
        {
            return GetSession(new SessionInfo { SessionId = sessionId }, create);
        }

        /// <summary>
        /// The queued session with the id of <paramref name="sessionInfo"/>; with <paramref name="create"/> a
        /// missing one is added (an empty id gets a new one). Returns null when not found and not created.
        /// </summary>
        public SessionElement GetSession(SessionInfo sessionInfo, bool create)
        {
            lock (sessions)
            {
                var session = sessionInfo.HasValue ? sessions.Find(s => s.SessionInfo.SessionId == sessionInfo.SessionId) : null;
                if (session == null && create)
                {
                    if (!sessionInfo.HasValue)
                    {
                        sessionInfo.SessionId = Guid.NewGuid();
                    }
                    session = new SessionElement(sessionInfo);
                    sessions.Add(session);
                }
                return session;
            }
        }

        public UploadStatusFile[] QueryFileStatus(Guid[] fileIds)
        {
            return AllFiles.Where(f => fileIds.Contains(f.ElementId)).Select(f => f.UploadStatus).ToArray();
        }

        /// <summary>
        /// Status of the given sessions that are in the queue. Files whose server processing is still
        /// pending are asked for again first.
        /// </summary>
        public async Task<UploadStatusSession[]> QuerySessionStatusAsync(Guid[] sessionIds)
        {
            var result = new List<UploadStatusSession>();
            long bytesBefore = 0;
            foreach (var session in Sessions)
            {
                var files = session.ToArray();
                if (sessionIds.Contains(session.SessionInfo.SessionId))
                {
                    await RefreshFileInfoAsync(files);
                    var state = session.ElementState;
                    result.Add(new UploadStatusSession
                    {
                        SessionId = session.SessionInfo.SessionId,
                        BytesQueuedBeforeUpload = bytesBefore,
                        Status = state == BatchState.MessageSent ? UploadStatusSessionStatus.BatchSent
                            : state == BatchState.FinishedInError ? UploadStatusSessionStatus.BatchError
                            : session.HasSendInfo ? UploadStatusSessionStatus.HasSendInfo : UploadStatusSessionStatus.NoSendInfo,
                        BatchError = session.BatchError,
                        Footnote = session.SendMessageFootnote,
                        Files = files.Select(f => f.UploadStatus).ToArray()
                    });
                }
                // Bytes still to upload in the sessions ahead of the next one.
                bytesBefore += files.Where(IsPending).Sum(f => Math.Max(0L, f.BytesTotal - f.BytesUploaded));
            }
            return result.ToArray();
        }

        #endregion

        #region Changes

        /// <summary>
        /// Takes the given files out of their sessions and stops their upload. A finished upload stays on
        /// the server (its links keep working; unsent, it is listed for Resend).
        /// </summary>
        public Task CancelItemsAsync(Guid[] elementIds)
        {
            RemoveFiles(null, f => elementIds.Contains(f.ElementId));
            return Task.CompletedTask;
        }

        /// <summary>Stops the given sessions: their unfinished files are cancelled and the sessions leave the queue.</summary>
        public void CancelSessions(Guid[] sessionIds)
        {
            ReleaseSessions(s => sessionIds.Contains(s.SessionInfo.SessionId));
        }

        /// <summary>Asks the server for the account settings (fails on a wrong key) and for the state of processed files.</summary>
        public async Task RefreshInfoAsync()
        {
            var uploader = UploaderWorker.Uploader;
            await uploader.Services.ReadSettingsAsync(uploader.SettingsProvider.CurrentSettings);
            await RefreshFileInfoAsync(AllFiles.ToArray());
        }

        /// <summary>The session is no longer needed by its caller: it leaves the queue, unfinished files are cancelled.</summary>
        public Task ReleaseAsync(Guid sessionId)
        {
            ReleaseSessions(s => s.SessionInfo.SessionId == sessionId);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Deletes the given attachments on the server and takes them, and the given elements, out of the
        /// given sessions (all sessions when none is given).
        /// </summary>
        public async Task DeleteAttachmentsAsync(Guid[] sessionIds, string[] attachmentIds, Guid[] elementIds)
        {
            var sessionFilter = sessionIds != null && sessionIds.Length > 0 ? sessionIds : null;
            RemoveFiles(sessionFilter, f => (attachmentIds != null && attachmentIds.Contains(f.AttachmentId)) || (elementIds != null && elementIds.Contains(f.ElementId)));
            foreach (var attachmentId in attachmentIds ?? new string[0])
            {
                await UploaderWorker.DeleteAttachmentAsync(attachmentId);
            }
        }

        /// <summary>Keeps in the session only the files with the given element ids.</summary>
        public Task TrimSessionAttachmentsAsync(Guid sessionId, Guid[] elementIds)
        {
            // A session already being sent keeps its files (the add-in trims when it takes the sent files'
            // placeholders off the mail); trimming it would throw UploadStarted back to Outlook.
            if (GetSession(sessionId, false)?.HasSendInfo != true)
                RemoveFiles(new[] { sessionId }, f => !elementIds.Contains(f.ElementId));
            return Task.CompletedTask;
        }

        #endregion

        #region Sending

        /// <summary>
        /// Arms the session for sending (after making its files match the lists given, if any) and wakes
        /// the queue. The handle is signalled when the send has been tried; null when there is no session.
        /// </summary>
        public WaitHandle QueueSend(Guid sessionId, SendMessageInfo messageInfo, UploadOptions uploadOptions,
            FileSourceInfo[] fileSources, ResendFileInfo[] fullListOfAttachments)
        {
            if (fileSources != null || fullListOfAttachments != null)
            {
                SynchronizeAttachments(sessionId, true, fileSources, fullListOfAttachments);
            }
            var session = GetSession(sessionId, false);
            if (session == null)
            {
                return null;
            }
            session.WaitHandler.Reset();
            session.UpdateQueueSend(messageInfo, uploadOptions);
            ResumeQueue();
            OnQueueStatusChanged();
            return session.WaitHandler;
        }

        /// <summary>
        /// Makes the session's files match the files to upload and the earlier uploads given. A missing
        /// session is created only with <paramref name="create"/>; returns false when there is none.
        /// </summary>
        public bool SynchronizeAttachments(Guid sessionId, bool create, FileSourceInfo[] files, ResendFileInfo[] fullListOfAttachments)
        {
            var session = GetSession(sessionId, create);
            if (session == null)
            {
                return false;
            }
            session.SetAttachments(files, fullListOfAttachments);
            ResumeQueue();
            OnQueueStatusChanged();
            return true;
        }

        #endregion

        #region Other

        public Task<string[]> ValidateRecipientsAsync(string[] recipients)
        {
            return UploaderWorker.ValidateRecipientsAsync(recipients);
        }

        public Task<string> CreateFileLinkUrlAsync(CreateFileLinkParameters parameters)
        {
            return UploaderWorker.CreateFileLinkAsync(parameters.AttachmentId, parameters.Expiration, parameters.FileLinkParameters);
        }

        #endregion

        #region Queue thread

        private SessionElement[] Sessions
        {
            get
            {
                lock (sessions)
                {
                    return sessions.ToArray();
                }
            }
        }

        private IEnumerable<FileItem> AllFiles => Sessions.SelectMany(s => s.ToArray());

        private static bool IsPending(FileItem f) => f.State == UploadingState.ReadyToStart || f.State == UploadingState.Busy;

        private List<SessionElement> TakeSessions(Predicate<SessionElement> match)
        {
            lock (sessions)
            {
                var taken = sessions.FindAll(match);
                sessions.RemoveAll(match);
                return taken;
            }
        }

        private static void ReleaseSession(SessionElement session)
        {
            foreach (var file in session.Files)
            {
                file.Cancel();
            }
            // Whoever waits for the send must not wait for a session that is gone.
            session.WaitHandler.Set();
            session.Dispose();
        }

        /// <summary>The matching sessions leave the queue (unfinished files cancelled); the change is announced.</summary>
        private void ReleaseSessions(Predicate<SessionElement> match)
        {
            TakeSessions(match).ForEach(ReleaseSession);
            OnQueueStatusChanged();
        }

        /// <summary>Cancels and removes the matching files of the given sessions (all when null).</summary>
        private void RemoveFiles(Guid[] sessionIds, Func<FileItem, bool> match)
        {
            // Only the sessions that hold such a file; a session already sent refuses any removal.
            foreach (var session in Sessions.Where(s => (sessionIds == null || sessionIds.Contains(s.SessionInfo.SessionId)) && s.ToArray().Any(match)))
            {
                session.RemoveFiles(f =>
                {
                    if (!match(f))
                    {
                        return false;
                    }
                    // A running upload sees the state change through its cancel handler and stops.
                    f.Cancel();
                    return true;
                });
            }
            OnQueueStatusChanged();
        }

        private void RunQueue()
        {
            while (!disposed)
            {
                Utils.ExecuteAndLogError(() => Utils.TaskWait(ProcessQueueAsync()));
                // Woken by ResumeQueue; otherwise once a second for sessions due for removal.
                wakeUp.WaitOne(1000);
            }
        }

        /// <summary>
        /// One pass: drops sessions whose removal time has come, uploads every pending file, sends the
        /// sessions that have send info, and shows the send dialog for finished sessions that ask for it.
        /// </summary>
        private async Task ProcessQueueAsync()
        {
            foreach (var session in Sessions)
            {
                if (disposed)
                {
                    return;
                }
                if (session.RemoveAtUtc.HasValue && session.RemoveAtUtc.Value <= DateTime.UtcNow)
                {
                    ReleaseSessions(s => s == session);
                    continue;
                }
                FileItem item;
                while (!disposed && (item = session.GetPendingElement(out _)) != null)
                {
                    await UploadFileAsync(item);
                }
                var state = session.ElementState;
                if (session.HasSendInfo && state != BatchState.MessageSent && state != BatchState.SendingMessage)
                {
                    try
                    {
                        await session.SendAsync(UploaderWorker);
                    }
                    catch (Exception ex)
                    {
                        // SendAsync keeps the error on the session (BatchError) for the status queries.
                        Utils.Trace(ex);
                    }
                    session.WaitHandler.Set();
                    OnQueueStatusChanged();
                }
                else if (!session.HasSendInfo && state == BatchState.ReadyToStart && !session.FormShown)
                {
                    ShowSendDialog(session);
                }
            }
        }

        /// <summary>Opens the send form once for a session whose files are all uploaded, as its ShowDialog option says.</summary>
        private static void ShowSendDialog(SessionElement session)
        {
            var show = session.SessionInfo.ShowDialog;
            var files = session.ToArray();
            if (show == DialogAfterUpload.Always || show == DialogAfterUpload.SendEmail
                || (show == DialogAfterUpload.IfErrors && files.Any(f => f.IsError)))
            {
                session.FormShown = true;
                UiHelperWinFormBase.ExecuteOnForegroundThread(() => FormUtils.ShowForm(session.SessionInfo, files, false), false);
            }
        }

        /// <summary>
        /// Uploads one file of a session: metadata cleaning when a policy asks for it, then the
        /// (chunked) upload with progress; the file ends uploaded, cancelled or in error.
        /// </summary>
        private async Task UploadFileAsync(FileItem item)
        {
            var worker = UploaderWorker;
            var states = worker.Uploader.UploadStateFactory;
            item.ErrorMessage = null;
            item.State = UploadingState.Busy;
            OnQueueStatusChanged();
            try
            {
                CleanMetadata(item);
                await worker.ExecuteAsync(async () =>
                {
                    var uploadSession = item.IsKnownUniqueFile ? states.CreateNewSession(item.FullFileName)
                        : states.PickOrCreateSession(item.FullFileName, item.Alias, true);
                    item.AttachmentId = await worker.UploadAttachmentAsync(uploadSession,
                        (position, statistics) =>
                        {
                            item.BytesUploaded = position.ChunkUploadedBytes;
                            item.UploadStatistics = statistics;
                        },
                        // Cancel (CancelItems, CancelSessions) moves the file out of Busy.
                        path => item.State != UploadingState.Busy);
                });
                if (string.IsNullOrEmpty(item.AttachmentId))
                {
                    item.Cancel();
                }
                else if (item.State == UploadingState.Busy)
                {
                    item.BytesUploaded = item.BytesTotal;
                    item.State = UploadingState.FinishedSuccessfully;
                }
            }
            catch (Exception ex)
            {
                Utils.Trace(ex);
                item.ErrorMessage = ex.Message;
                item.State = UploadingState.FinishedInError;
            }
            OnQueueStatusChanged();
        }

        /// <summary>
        /// Runs the metadata cleaning tool the policies name for this file type and uploads its output
        /// instead. A failed run throws, unless the policy says to upload the original file (the queue
        /// cannot ask the user, so AskUser fails the file too).
        /// </summary>
        private void CleanMetadata(FileItem item)
        {
            if (item.IsMetadataCleaned || item.IsResending)
            {
                return;
            }
            using (var processor = MetadataFactory?.NeedProcess(item))
            {
                if (processor == null)
                {
                    return;
                }
                Utils.ExecuteAndLogError(processor.Run);
                if (processor.State == ProcessingState.Finished && processor.ProcessedFile != null)
                {
                    item.SetCleanedMetadataFile(processor.ProcessedFile);
                }
                else if (processor.MetadataCleanFailureAction != MetadataCleanFailureAction.UseOriginalFile)
                {
                    throw new UploadException(processor.ErrorMessage);
                }
            }
        }

        /// <summary>Copies the server's processing state (scan, processing) into files that still wait for it.</summary>
        private async Task RefreshFileInfoAsync(IEnumerable<FileItem> files)
        {
            foreach (var file in files.Where(f => NeedUpdateInfo(f.UploadStatus)))
            {
                try
                {
                    var info = await UploaderWorker.GetAttachmentInfoAsync(file.AttachmentId, true);
                    file.UploadStatus.IsAvailable = info.IsAvailable;
                    file.UploadStatus.IsAssembled = info.IsAssembled;
                    if (file.UploadStatus.ImportFinalizedState(new UploadStatusFile
                        {
                            IsInfected = info.IsInfected,
                            IsProcessed = info.IsProcessed,
                            InfoMessage = info.ScanInfoMessage,
                            Error = info.IsInfected == true ? info.ScanInfoMessage : file.ErrorMessage
                        }))
                    {
                        OnQueueStatusChanged();
                    }
                }
                catch (Exception ex)
                {
                    Utils.Trace(ex);
                }
            }
        }

        private void OnQueueStatusChanged()
        {
            var handler = QueueStatusChanged;
            if (handler != null)
            {
                UiHelperWinFormBase.ExecuteOnForegroundThread(() => handler(this, EventArgs.Empty), false);
            }
        }

        /// <summary>Reports connection errors of the background queue through the registered UI helper (tray balloons in the agent).</summary>
        private sealed class QueueUploaderWorker : UploaderWorker
        {
            public QueueUploaderWorker(Uploader uploader) : base(uploader)
            {
            }

            public override void NotifyUserOfConnectionError(Exception ex)
            {
                Utils.TraceError(ex.ToString());
                CoreLogic.Instance.UiHelper?.UiNotifyError(null, ex.Message);
            }
        }

        #endregion
    }
}
