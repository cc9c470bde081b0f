/*
 * Wraps an Uploader to send server requests for file requests, links, attachment listings,
 * deletions and recipient validation, and drives attachment uploads with retries.
 * UploadAttachmentAsync first looks for a matching attachment already on the server and uploads
 * only when none is found. UploadAttachmentInternalAsync gets the chunk list from
 * CalculateChunksAsync, which checks chunks recorded as uploaded against the server. It queues the
 * chunks not yet uploaded and sends each one through UploadAttachmentChunkAsync. Progress events
 * from the upload interface are merged in a cache of positions per file, keyed by chunk start, and
 * passed to the callback stored in _callback. The callback and the cache are instance fields, so
 * every upload run on the same worker shares them.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Globalization;
using SelveNor.HttpHelpers;
using SelveNor.Settings;
using SelveNor.Wcf;

namespace SelveNor.Fta
{
    /// <summary>
    /// A facade for Uploader class, handles service connection errors and retry policy.
    /// </summary>
    public class UploaderWorker
    {
        private readonly Uploader _uploader;

        /// <summary>
        /// The progress callback of the running upload. It is set at the start of
        /// UploadAttachmentAsync and cleared in its finally block. helper_UploadFileInProgress
        /// forwards progress only while it is non-null.
        /// </summary>
        private UploadAttachmentCallback _callback;

        /// <summary>
        /// Progress per chunk for the file named in chunkInfoCachePath, keyed by chunk start
        /// offset. Both writers replace it with an empty cache when the path differs, so positions
        /// from different files are never summed together.
        /// </summary>
        private ConcurrentDictionary<long, FilePositionInfo> chunkInfoCache;
        private string chunkInfoCachePath;

        /// <summary>
        /// Uploader object that does the actual work.
        /// </summary>
        public Uploader Uploader => _uploader;

        /// <summary>
        /// Constructs the worker from the uploader given.
        /// </summary>
        public UploaderWorker(Uploader uploader)
        {
            _uploader = uploader;
        }

        private IContentEncodingService ContentEncoder { get { return _uploader.ContentEncoder; } }

        /// <summary>
        /// Creates a file request on the server.
        /// </summary>
        public Task<string> CreateFileRequestAsync(FileRequestParameters fileRequestParameters)
        {
            // Posts to /requests a body that the content serializer writes under a "request" root,
            // one field per parameter. The string returned is whatever ExecuteRequestPostAsync
            // yields for "request/url".
            return _uploader.ExecuteRequestPostAsync(
                "/requests", "request/url",
                (writer) =>
                {
                    using (var requestSerializer = this.ContentEncoder.CreateContentSerializer(
                        "request", writer))
                    {
                        requestSerializer.WriteField(
                            "recipient", fileRequestParameters.Recipient);
                        requestSerializer.WriteField(
                            "subject", fileRequestParameters.Subject);
                        requestSerializer.WriteField(
                            "message", fileRequestParameters.Message);
                        requestSerializer.WriteField(
                            "send_email", fileRequestParameters.SendEmail);
                        requestSerializer.WriteField(
                            "expires_at", fileRequestParameters.ExpiresAt);
                        requestSerializer.WriteField(
                            "multiuse", fileRequestParameters.Multiuse);
                        requestSerializer.WriteField(
                            "bcc_myself", fileRequestParameters.BccMyself);
                    }
                    
                });
        }

        /// <summary>
        /// Creates a file link for the given attachment.
        /// </summary>
        public Task<string> CreateFileLinkAsync(
            string attachmentId, DateTime? expiresAt,
            FileLinkParameters createParameters)
        {
            return _uploader.ExecuteRequestPostAsync(
                "/link", "link/url",
                (writer) =>
                {
                    using (var requestSerializer = this.ContentEncoder.CreateContentSerializer(
                        "link", writer))
                    {
                        requestSerializer.WriteField(
                            "attachment", attachmentId);
                        // The expiry is optional and is omitted when null. Otherwise only the date
                        // part is sent, as year, month and day in the invariant culture, and the
                        // time of day is dropped.
                        if (expiresAt != null)
                        {
                            requestSerializer.WriteField(
                                "expires_at", expiresAt.Value.ToString(
                                    "yyyy-MM-dd", CultureInfo.InvariantCulture));
                        }
                        requestSerializer.WriteField(
                            "download_receipt", createParameters.RequestDownloadReceipt);
                        requestSerializer.WriteField(
                            "require_authentication", createParameters.RequireAuthentication);
                        // The password is sent only when it is non-empty, so an empty string is
                        // treated the same as no password.
                        if (! string.IsNullOrEmpty(createParameters.Password))
                        {
                            requestSerializer.WriteField(
                                "password", createParameters.Password);
                        }
                    }

                });
        }

        /// <summary>
        /// Gets the attachment information for the current account.
        /// </summary>
        /// <returns>The returned attachment information contains aliases, identifiers,
        /// creation times, sizes and SHA1 hashes of attachments</returns>
        public async Task<IEnumerable< ResendFileInfo >> GetAttachmentInformationAsync()
        {
            // Reads from the encoder's attachment service URL with login handling. The parser
            // comes from the same encoder, so its format matches the response.
            var data = await _uploader.ExecuteRequestWithLoginAsync(
                ContentEncoder.AttachmentServiceRelativeUrlData);
            return GetResendFileInfo(ContentEncoder.CreateParser(data));
        }

        /// <summary>
        /// A lazy iterator: each attachment node becomes a ResendFileInfo only as the caller
        /// enumerates, so a failure inside a node shows up during enumeration, not when
        /// GetAttachmentInformationAsync completes.
        /// </summary>
        private static IEnumerable<ResendFileInfo> GetResendFileInfo(IResponseContentParser parser)
        {
            foreach (var attach in parser.SelectNodes("attachments", "attachment"))
            {
                var base64Hash = attach.GetData("checksum");
                byte[] binaryHash = null;
                // A checksum that is not valid Base64 is swallowed and leaves Sha1Hash null,
                // rather than failing the whole listing.
                try
                {
                    if (!string.IsNullOrEmpty(base64Hash))
                    {
                        binaryHash = System.Convert.FromBase64String(base64Hash);
                    }
                }
                catch
                {
                }
                // A size for which Utils.ToUlong returns null becomes 0 through the
                // null-coalescing fallback.
                var file = new ResendFileInfo
                {
                    Alias = attach.GetData("filename"),
                    AttachmentId = attach.GetData("id"),
                    CreatedAt = attach.GetDataDateLocal("created_at"),
                    FileSize = Utils.ToUlong(attach.GetData("size")) ?? 0,
                    Sha1Hash = binaryHash
                };
                yield return file;
            }
        }

        /// <summary>
        /// Notifies user if we have a retry-able error. Meant to be overriden in the driver.
        /// </summary>
        public virtual void NotifyUserOfConnectionError(Exception ex)
        {
            if (ex == null)
            {
                throw new ArgumentNullException("ex");
            }
            // The full exception goes to the trace and only its message is shown to the user.
            // ExecuteAsync calls this for every upload exception it catches, including the last
            // one, which it then rethrows.
            Utils.TraceError(ex.ToString());
            BasicFormUtils.ShowEx(ex.Message);
        }

        /// <summary>
        /// Executes the asynchronous pseudo-operation <see cref="ExecuteAsync(Func{Task})"/>
        /// synchronously.
        /// </summary>
        public void Execute(Action action)
        {
            if (action == null)
            {
                throw new ArgumentNullException("action");
            }
            // Blocks on ExecuteAsync, wrapping the action in an already-completed task so that the
            // same retry loop applies. An exception from the action is raised inside task() and is
            // retried the same way.
            Utils.TaskWait(
                ExecuteAsync(() =>
                {
                    action();
                    return Task.CompletedTask;
                }));
        }

        /// <summary>
        /// Executes given task, handles connection errors by retrying the 
        /// given number of times.
        /// </summary>
        public async Task ExecuteAsync(Func<Task> task)
        {
            if (task == null)
            {
                throw new ArgumentNullException("task");
            }
            // iRetry++ < 2 passes for 0 and 1. The first two upload failures are therefore
            // retried, and the third is rethrown, giving at most three attempts.
            int iRetry = 0;
            while (true)
            {
                try
                {
                    await task();
                    break;
                }
                catch (Exception exc)
                {
                    Utils.Trace(exc);
                    // Only exceptions that UploaderServices classifies as upload errors are
                    // retried. Any other exception is rethrown at once after tracing.
                    if (Services.IsUploadException(exc))
                    {
                        NotifyUserOfConnectionError(exc);
                        if (iRetry++ < 2)
                        {
                            continue;
                        }
                    }
                    // A bare throw keeps the original stack trace for the caller.
                    throw;
                }
            }
        }

        private UploaderServices Services
        {
            get
            {
                return _uploader.Services;
            }
        }

        /// <summary>
        /// Convenience overload that keeps request tracing on, since noTrace is false.
        /// </summary>
        public Task<UploadedAttachmentInfo> GetAttachmentInfoAsync(string attachmentId)
        {
            return GetAttachmentInfoAsync(attachmentId, false);
        }

        public async Task<UploadedAttachmentInfo> GetAttachmentInfoAsync(string attachmentId, bool noTrace)
        {
            // The path goes through appendAttachmentUrlPrefix, so it gains a /message prefix when
            // the server has JsRestV1.
            var data = await _uploader.ReadResponseAsync(
                appendAttachmentUrlPrefix("/attachments/") + attachmentId, noTrace);
            return ReadResponseAttachmentInfo(data);
        }

        public async Task<UploadedAttachmentInfo> GetAttachmentFileDropInfoAsync(string attachmentId)
        {
            // Unlike GetAttachmentInfoAsync, this path is used as is and never gets the /message
            // prefix.
            var data = await _uploader.ReadResponseAsync(
                "/attachments/" + attachmentId, false);
            return ReadResponseAttachmentInfo(data);
        }

        private UploadedAttachmentInfo ReadResponseAttachmentInfo(HttpResponseData data)
        {
            return UploaderUtilities.ReadResponseAttachmentInfo(ContentEncoder, data);
        }

        /// <summary>
        /// NumberStyles.None accepts digits only, with no sign, whitespace or separators. An empty
        /// string, "-5", " 5" or a value above long.MaxValue all give null.
        /// </summary>
        private static long? ParseLong(string source)
        {
            long temp;
            if (!string.IsNullOrEmpty(source) && long.TryParse(source,
                NumberStyles.None, CultureInfo.InvariantCulture, out temp))
            {
                return temp;
            }
            return default(long?);
        }

        /// <summary>
        /// Ensures a leading slash, then prepends /message when JsRestV1 is enabled. For example,
        /// "attachments/7" becomes "/attachments/7", or "/message/attachments/7" with the feature
        /// on. url[0] requires a non-empty string.
        /// </summary>
        private string appendAttachmentUrlPrefix(string url)
        {
            if (url[0] != '/')
            {
                url = "/" + url;
            }
            if (Services.RequestSettings.IsFeatureEnabled(ServerFeature.JsRestV1))
            {
                return "/message" + url;
            }
            return url;
        }

        /// <summary>
        /// Gets the attachments available in the account.
        /// Queries the /attachments/unattached URL.
        /// </summary>
        /// <returns>Array of attachments available, or null on error</returns>
        public async Task<UploadedAttachmentInfo[]> GetAvailableAttachmentsAsync()
        {
            // Declared outside the try block so that the catch block can put the received response
            // into the error trace.
            var downloadedAttachments = default(HttpResponseData);

            try
            {
                {
                    downloadedAttachments = await _uploader.ReadResponseAsync(
                        appendAttachmentUrlPrefix("/attachments/unattached"), false);

                    var result = ContentEncoder.ParseGetAvailableAttachmentsResponse(downloadedAttachments);
                    if (result != null)
                    {
                        // Every entry returned is marked with SHA1 as its hash algorithm before it
                        // is handed back.
                        const HashAlgorithm temp = HashAlgorithm.SHA1;
                        foreach (UploadedAttachmentInfo info in result)
                        {
                            info.HashAlgorithm = temp;
                        }
                    }

                    return result;
                }
            }
            catch (Exception exc)
            {
                // Any failure in reading or parsing is logged and turned into null.
                // CheckForAvailableAttachmentAsync treats null as no attachments found.
                Utils.TraceError(Utils.Format("Error while querying available attachments: {0}\r\n{1}",
                    downloadedAttachments.Response,
                    exc.ToString()));
                return null;
            }
        }

        /// <summary>
        /// Looks for a server attachment that can stand in for this session. It tries the session's
        /// recorded attachment id first, then lets the local file pick a match from the list. It
        /// returns null when the list is null or empty or when nothing matches.
        /// </summary>
        private async Task<UploadedAttachmentInfo> CheckForAvailableAttachmentAsync(
            UploadAttachmentSession session)
        {
            var attachments = await GetAvailableAttachmentsAsync();
            if (attachments != null &&
                null != attachments && attachments.Length > 0)
            {
                if (!string.IsNullOrEmpty(session.UploadedAttachmentId))
                {
                    var foundById = attachments.FirstOrDefault(a => a.Id == session.UploadedAttachmentId);
                    if (foundById != null)
                    {
                        return foundById;
                    }
                }

                var path = session.SourceFilePath;
                ILocalFileInfo localFile = Services.FileProvider.
                    GetFile(path);
                // When the file provider gives no file for the path, only the id lookup above
                // could have found a match.
                if (localFile != null)
                {
                    UploadedAttachmentInfo available = localFile.PickAttachment(attachments);
                    if (available != null)
                    {
                        return available;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// The outcome of one chunk or whole-file send. Success is set after the response is read,
        /// and Cancelled after a user cancel. AttachmentId reads through AttachmentInfo and is null
        /// when there is no info.
        /// </summary>
        [SerializablePortable]
        private struct UploadAttachmentResult
        {
            public string AttachmentId => AttachmentInfo?.Id;

            public bool Cancelled { get; set; }

            public bool Success { get; set; }

            /// <summary>
            /// Upload attachment information available if uploaded via /binary_upload
            /// or retrieved after multipart upload, null otherwise.
            /// </summary>
            public UploadedAttachmentInfo AttachmentInfo { get; set; }
        }

        /// <summary>
        /// Sends one chunk, or the whole file when chunkInfo is null, through a fresh upload
        /// interface that is disposed at the end. It configures the request, has the helper prepare
        /// the body, records the attempt, streams the body and reads attachment info from the
        /// response. A cancel returns a result rather than throwing. Any other failure is stored in
        /// the session's LastError, persisted and rethrown.
        /// </summary>
        private async Task<UploadAttachmentResult> UploadAttachmentChunkAsync(
            ISelveNorServiceRequestSettings set, ChunkInfoElement? chunkInfo,
            UploadAttachmentSession uploadSession,
            CancelUploadHandler cancelUploadDelegate)
        {
            var result = default(UploadAttachmentResult);

            using (var helper = _uploader.Services.CreateUploadInterface())
            {
                helper.FileAlias = uploadSession.FileAlias;
                if (chunkInfo.HasValue)
                {
                    helper.SetChunkData(uploadSession.FileAlias,
                        chunkInfo.Value.Id, uploadSession.ChunkCount);
                }
                else
                {
                    helper.ClearChunkData();
                }

                var requestUrl = helper.RequestUrl;
                // Stateless sessions and JsRestV1 servers use the upload endpoint. Replace swaps
                // every "binary_upload?" for "upload?" and keeps the query string that follows.
                if (uploadSession.IsStatelessUpload ||
                    set.IsFeatureEnabled(ServerFeature.JsRestV1))
                {
                    requestUrl = requestUrl.Replace("binary_upload?", "upload?");
                }

                var request = _uploader.Services.CreateRequest(
                    set.GetUri(requestUrl));
                using (var tracer = _uploader.GetRequestTracer(request))
                {
                    helper.CancelUploadHandler = cancelUploadDelegate;
                    _uploader.Services.SetRequest(request, tracer, RequestType.BinaryUpload);
                    helper.UpdateRequest(request);

                    // WriteFile prepares the file or chunk range before the length is known. If
                    // the helper is already cancelled here, no length is set and nothing is sent.
                    // The method then returns the result untouched, with Success and Cancelled
                    // both false.
                    helper.WriteFile(uploadSession.SourceFilePath, chunkInfo);

                    if (!helper.Canceled)
                    {
                        request.SetContentLength(helper.ContentLength);
                    }

                    if (!helper.Canceled)
                    {
                        // Progress reaches helper_UploadFileInProgress only during this send. The
                        // finally block removes the handler whether the send succeeds, throws or
                        // is cancelled.
                        helper.UploadFileInProgress += helper_UploadFileInProgress;
                        try
                        {
                            // make a record that we're doing a session
                            try
                            {
                                // Recording the attempt is best effort: a failure is traced and
                                // the upload goes ahead.
                                _uploader.UploadStateFactory.
                                    RecordUploadAttempt(uploadSession, chunkInfo);
                            }
                            catch (Exception exc)
                            {
                                Utils.Trace(exc);
                            }

                            // Inside the stream callback, a cancel seen after writing aborts the
                            // request before the session is touched. Only a completed write clears
                            // LastError and stamps the chunk time, and this happens before the
                            // response has been read.
                            request.WithRequestStream((stream) =>
                                {
                                    helper.WriteTo(stream);
                                    stream.Flush();
                                    if (helper.Canceled)
                                    {
                                        request.Abort();
                                        return;
                                    }
                                    // chunk uploaded OK
                                    uploadSession.LastError = Fta.ErrorInfo.Empty;
                                    uploadSession.LastChunkUploadedUtc = DateTime.UtcNow;
                                });

                            // A cancel seen after the body was written returns Cancelled without
                            // reading any response.
                            if (helper.Canceled)
                            {
                                result.Cancelled = true;
                                return result;
                            }

                            {
                                // The response is read with a reader tied to the same tracer, and
                                // the helper turns it into attachment info. Success is set even
                                // when that info carries no id.
                                var httpReader = _uploader.CreateHttpReader(tracer);
                                var data = await httpReader.
                                    ReadResponseDataAsync(request);
                                var uploadedInfo = helper.ReadAttachmentInfo(data);
                                result.AttachmentInfo = uploadedInfo;
                                result.Success = true;
                            }
                        }
                        catch (Exception exc)
                        {
                            // Storing the error on the session is itself guarded, so a second
                            // failure cannot replace the original exception, which is rethrown
                            // below.
                            try
                            {
                                uploadSession.LastError = _uploader.
                                    Services.GetErrorInfo(exc);
                                _uploader.UploadStateFactory.UpdateSession(uploadSession);
                            }
                            catch (Exception Exc2)
                            {
                                Utils.Trace(Exc2);
                            }

                            // After a cancel, the exception is swallowed and the result is
                            // returned as it stands, with Success false.
                            // It is marked cancelled as after a cancel without an exception (the abort throws),
                            // so the caller sends no more chunks.
                            result.Cancelled = helper.Canceled;
                            if (! helper.Canceled)
                            {
                                Utils.Trace(exc);
                                throw;
                            }
                        }
                        finally
                        {
                            helper.UploadFileInProgress -= helper_UploadFileInProgress;
                        }
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Uploads an attachment into the account (actually the file is simply uploaded,
        /// it's still necessary to send a message with the attachment to make it
        /// visible).
        /// </summary>
        /// <param name="uploadSession">Upload action description.</param>
        /// <param name="callback">Callback that is called when a part of the file is uploaded</param>
        /// <param name="cancelUploadDelegate">Called in confirm upload and upload file actions,
        /// will stop all uploads if it returns 'true'</param>
        /// <returns>Uploaded attachment ID</returns>
        public async Task<string> UploadAttachmentAsync(
                UploadAttachmentSession uploadSession,
                UploadAttachmentCallback callback,
                CancelUploadHandler cancelUploadDelegate)
            {
            // A null session, or one whose HasValue is false, is reported as
            // ArgumentNullException. A missing source path is reported as
            // InvalidOperationException.
            if (uploadSession == null || ! uploadSession.HasValue)
            {
                throw new ArgumentNullException("uploadSession");
            }
            if (string.IsNullOrEmpty(uploadSession.SourceFilePath))
            {
                throw new InvalidOperationException(
                    FormattableString.Invariant($"{nameof(uploadSession)}.{nameof(uploadSession.SourceFilePath)} is null"));
            }

            // Settings are loaded before any server check. UploadAttachmentInternalAsync calls the
            // same method to obtain the settings object it uses.
            await _uploader.Services.ReadSettingsOnceAsync();

            // _callback holds the progress callback only for the duration of this call. The
            // finally block clears it even when an exception escapes, so later progress events are
            // not forwarded.
            _callback = callback;
            UploadAttachmentResult? result = null;
            try
            {
                // Makes up to three passes. Each pass first asks the server for a matching
                // attachment, which is skipped for stateless uploads, and uploads only when none
                // is found. The loop stops as soon as a result carries an attachment id. A null
                // result, such as after a cancel, does not end the loop.
                for (int idxRetry = 0; idxRetry < 3; idxRetry++)
                {
                    var attachInfo = uploadSession.IsStatelessUpload ? null :
                        await CheckForAvailableAttachmentAsync(uploadSession);
                    if (string.IsNullOrEmpty(attachInfo?.Id))
                    {
                        result = await UploadAttachmentInternalAsync(
                            uploadSession, cancelUploadDelegate);
                    }
                    else
                    {
                        result = new UploadAttachmentResult
                        {
                            AttachmentInfo = attachInfo
                        };
                    }
                    if (! string.IsNullOrEmpty(result?.AttachmentInfo?.Id))
                    {
                        break;
                    }
                }
            }
            finally
            {
                _callback = null;
            }
            // Only a non-empty id is stored on the session together with the finish time. It is
            // then persisted, with errors logged rather than thrown, and announced through
            // OnAttachmentUploaded. Otherwise null or empty is returned and the session is left
            // unchanged.
            string uploadedAttachmentId = result?.AttachmentInfo?.Id;
            if (! string.IsNullOrEmpty(uploadedAttachmentId))
            {
                uploadSession.UploadedAttachmentId = uploadedAttachmentId;
                uploadSession.FinishedUploadUtc = DateTime.UtcNow;
                Utils.ExecuteAndLogError(() =>
                    _uploader.UploadStateFactory.UpdateSession(uploadSession));
                _uploader.OnAttachmentUploaded(uploadedAttachmentId);
            }
            return uploadedAttachmentId;
            }


        /// <summary>
        /// Notified before each upload action
        /// </summary>
        public event EventHandler OnBeforeUpload;

        /// <summary>
        /// Builds a queue from the chunk state and sends each entry in turn. With no chunk list, a
        /// single null entry sends the whole file. Otherwise only NotUploaded chunks are queued, in
        /// ascending id order. Returns null on cancel; otherwise it returns the last result that
        /// carried an attachment id, or null if none did.
        /// </summary>
        private async Task<UploadAttachmentResult?> UploadAttachmentInternalAsync(
                    UploadAttachmentSession uploadSession,
                    CancelUploadHandler cancelUploadDelegate)
            {
            var set = await _uploader.Services.ReadSettingsOnceAsync();

            ChunkInfo[] chunks = await CalculateChunksAsync(uploadSession, set);
            Queue<ChunkInfoElement?> qUpload = new Queue<ChunkInfoElement?>();

            if (chunks == null)
            {
                // no chunks: the whole file
                qUpload.Enqueue(null);
            }
            else
            {
                // Sorting by id makes the chunks go out in id order, whatever order
                // CalculateChunksAsync returned them in.
                Array.Sort(chunks, (a, b) => a.Element.Id.CompareTo(b.Element.Id));

                foreach (var chunk in chunks)
                {
                    if (chunk.State == ChunkUploadState.NotUploaded)
                    {
                        qUpload.Enqueue(chunk.Element);
                    }
                }

                // Having every chunk marked as uploaded but no attachment id on the session is an
                // error. When the id is present, the empty queue makes this method return null.
                if (qUpload.Count == 0 && string.IsNullOrEmpty(uploadSession.UploadedAttachmentId))
                {
                    throw new InvalidOperationException("All chunks uploaded but ID is not present");
                }
            }

            UploadAttachmentResult? lastResult = null;
            while (qUpload.Count > 0)
            {
                var chunkInfo = qUpload.Dequeue();

                // A chunk moves to Uploading here and to Uploaded only after a successful send, at
                // which point the session is persisted. A chunk that fails or is cancelled stays
                // in Uploading.
                if (chunkInfo.HasValue)
                {
                    uploadSession.SetChunkState(chunkInfo.Value,
                        ChunkUploadState.Uploading);
                }

                // OnBeforeUpload fires before every send: once per chunk, or once for a whole-file
                // upload.
                OnBeforeUpload?.Invoke(this, EventArgs.Empty);

                UploadAttachmentResult result = await UploadAttachmentChunkAsync(
                    set, chunkInfo, uploadSession,
                    cancelUploadDelegate);

                if (chunkInfo.HasValue && result.Success)
                {
                    uploadSession.SetChunkState(chunkInfo.Value,
                        ChunkUploadState.Uploaded);
                    _uploader.UploadStateFactory.UpdateSession(uploadSession);
                }

                // A cancel ends the whole upload at once, and the chunks still queued are not
                // sent.
                if (result.Cancelled)
                {
                    // cancelled
                    return null;
                }
                // Only results carrying an id are kept, so a later chunk without an id does not
                // overwrite one returned by an earlier chunk.
                if (! string.IsNullOrEmpty(result.AttachmentId))
                {
                    lastResult = result;
                }
            }

            return lastResult;
        }

        /// <summary>
        /// Immediately deletes the attachment, with the delete request going to the server.
        /// </summary>
        public Task DeleteAttachmentAsync(string attachmentId)
        {
            // Local upload state for the attachment is dropped before the server call, so it is
            // gone even if the delete request fails.
            _uploader.UploadStateFactory.DropAttachment(attachmentId);
            // The prefixed path keeps {0} as a placeholder that string.Format fills with
            // attachmentId. For example, id 42 gives /attachments/42, or /message/attachments/42
            // with JsRestV1. A 404 response counts as success.
            return _uploader.ExecuteRequestWithLoginAsync(
               string.Format(CultureInfo.InvariantCulture, 
               appendAttachmentUrlPrefix("/attachments/{0}"), attachmentId),
               "DELETE", null, false,
               (httpReader) =>
               {
                   httpReader.ExpectHttpStatus = ExpectHttpStatus.NotFoundAllowed;     // 404 is OK
               }, null);
        }

        /// <summary>
        /// Deletes all attachments in the message.
        /// </summary>
        /// <param name="messageId">Identifier of the message in which to delete
        /// attachments.</param>
        public Task DeleteAttachmentsInMessageAsync(string messageId)
        {
            // Replace puts messageId in place of %, so message 9 gives
            // /message/9/delete_attachments. This path never gets the /message prefix from
            // appendAttachmentUrlPrefix, and a 404 counts as success.
            return _uploader.ReadResponseAsync("/message/%/delete_attachments".Replace(
                "%", messageId), "DELETE", null, ExpectHttpStatus.NotFoundAllowed, false);
        }

        /// <summary>
        /// Gets the session's chunk list and checks the chunks marked as uploaded against the
        /// server. If the server list is null, lacks one of those chunks or reports a different
        /// size, all chunk info on the session is cleared. Otherwise those chunks are seeded into
        /// the progress cache at their full size. Either way, the chunks are recalculated from the
        /// updated session. Null means no chunking.
        /// </summary>
        private async Task<ChunkInfo[]> CalculateChunksAsync(
            UploadAttachmentSession uploadSession, ISelveNorServiceRequestSettings set)
        {
            var fileProvider = Services.FileProvider;
            var chunks = uploadSession.CalculateChunks(fileProvider);
            if (chunks != null)
            {
                // collect the chunks already uploaded
                List<ChunkInfo> uploadedChunks = new List<ChunkInfo>();
                foreach (var chunk in chunks)
                {
                    if (chunk.State == ChunkUploadState.Uploaded)
                    {
                        uploadedChunks.Add(chunk);
                    }
                }
                if (uploadedChunks.Count > 0)
                {
                    // compare the information
                    var serverChunks = await _uploader.GetServerChunksAsync(uploadSession,
                        set, chunks);

                    // if no info available (GetServerChunks can return null on submit errors)
                    // or if the chunk size is different or the chunk is not there, erase all
                    // cached information on uploaded chunks
                    bool flEraseUploadInfo;
                    // One mismatch is enough: the loop stops at the first uploaded chunk that is
                    // missing on the server or has a different size.
                    if (serverChunks != null && null != serverChunks)
                    {
                        // erase only when there is a difference
                        flEraseUploadInfo = false;

                        // Server chunks are indexed by id, and a duplicate id keeps the last one
                        // seen.
                        Dictionary<int, ChunkInfoElement> dictServerChunks =
                            new Dictionary<int, ChunkInfoElement>();
                        foreach (var element in serverChunks)
                        {
                            dictServerChunks[element.Id] = element;
                        }

                        foreach (var uploadedChunk in uploadedChunks)
                        {
                            if (! dictServerChunks.ContainsKey(uploadedChunk.Element.Id))
                            {
                                flEraseUploadInfo = true;
                            }
                            else if (dictServerChunks[uploadedChunk.Element.Id].Size !=
                                uploadedChunk.Element.Size)
                            {
                                flEraseUploadInfo = true;
                            }
                            if (flEraseUploadInfo)
                            {
                                break;
                            }
                        }
                    }
                    else
                    {
                        flEraseUploadInfo = true;
                    }

                    if (flEraseUploadInfo)
                    {
                        uploadSession.SetChunkInfo(null);
                    }
                    else
                    {
                        // record the chunks already uploaded in the progress cache
                        var localFile = fileProvider.
                            GetFile(uploadSession.SourceFilePath);
                        // A missing file counts as length 0, and Math.Max also clamps a negative
                        // length to 0.
                        long fileLength = Math.Max(0L,
                            localFile == null ? 0 : localFile.Length);

                        // Uses the same path check as the progress handler, so seeding for a new
                        // file starts from an empty cache.
                        if (chunkInfoCache == null || chunkInfoCachePath != uploadSession.SourceFilePath)
                        {
                            chunkInfoCachePath = uploadSession.SourceFilePath;
                            chunkInfoCache = new ConcurrentDictionary<long, FilePositionInfo>();
                        }
                        foreach (var chunk in uploadedChunks)
                        {
                            var filePosInfo = new FilePositionInfo()
                            {
                                FileLength = fileLength,
                                ChunkStart = chunk.Element.Start,
                                ChunkUploadedBytes = chunk.Element.Size,
                                FilePath = uploadSession.SourceFilePath
                            };
                            // Keyed by chunk start, so later progress events for the same start
                            // replace this seeded entry.
                            chunkInfoCache[filePosInfo.ChunkStart] = filePosInfo;
                        }
                    }
                }

                // recalculate the chunks; this time the uploaded chunks
                // will not be uploaded (though the request will pass)                    
                chunks = uploadSession.CalculateChunks(fileProvider);
            }
            return chunks;
        }

        /// <summary>
        /// Progress handler for the running send. It updates the cache entry for the reported chunk
        /// start and passes the total over all cached chunks of the file, with the event's
        /// statistics, to the callback. When no callback is set, the event is ignored and the cache
        /// is left untouched.
        /// </summary>
        void helper_UploadFileInProgress(object sender, UploadFileEventArgs args)
        {
            if (_callback != null)
            {
                if (chunkInfoCache == null || chunkInfoCachePath != args.FilePositionInfo.FilePath)
                {
                    chunkInfoCachePath = args.FilePositionInfo.FilePath;
                    chunkInfoCache = new ConcurrentDictionary<long, FilePositionInfo>();
                }
                chunkInfoCache[args.FilePositionInfo.ChunkStart] = 
                    args.FilePositionInfo;
                // The total is computed from every cached chunk of the file, including those
                // seeded by CalculateChunksAsync, not only the chunk now being sent.
                var filePosInfo = FilePositionInfo.CalculateTotal(chunkInfoCache.Values);
                _callback(filePosInfo, args.Statistics);
            }
        }

        /// <summary>
        /// Validates the given list of email addresses to check if all are resolved
        /// and validated in the account.
        /// </summary>
        /// <param name="recipients">List of email addresses to validate.</param>
        /// <returns>Array of email addresses or errors that were <em>NOT</em> validated,
        /// or null if the recipients are not to be validated on the server.</returns>
        public async Task<string[]> ValidateRecipientsAsync(string[] recipients)
        {
            if (recipients == null)
            {
                throw new ArgumentNullException("recipients");
            }

            // Local address checks come first: if any address fails, only the failing ones are
            // returned and the server is not asked.
            var locallyInvalid = new List< string>(Uploader.RequestSettings.
                ValidateEmailAddresses(recipients));
            if (locallyInvalid.Count > 0)
            {
                return locallyInvalid.ToArray();
            }
            // Returning null, as opposed to an empty array, tells the caller that no server check
            // was made.
            if (! Uploader.RequestSettings.ResolveValidateRecipients())
            {
                return null;
            }

            string outputFormat = ContentEncoder.CreateContentArray(
                "recipients", "recipient", recipients);

            try
            {
                var data = await _uploader.ReadResponseAsync(
                    "message/valid_recipients", "POST", outputFormat, false);
                var errors = ContentEncoder.CreateParser(data).ReadErrors();
                return errors;
            }
            catch (Exception exc)
            {
                // A failure that carries an upload error code becomes a one-item result holding
                // its message, so the caller sees it as a validation failure. Any other exception
                // is rethrown.
                if (Services.GetUploadErrorCode(exc).HasValue)
                {
                    return new string[] { exc.Message };
                }
                throw;
            }
        }
    }
}
