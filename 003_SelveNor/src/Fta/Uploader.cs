/*
 * Sends the client's HTTP calls to a file-transfer server through one shared UploaderServices
 * object: login, API-key lookup, message and file-request posts, file-drop sends, downloads,
 * upload-chunk probing and capability checks. Most authenticated calls go through
 * ExecuteRequestWithLoginAsync. It has ExecuteRequestInnerAsync build and trace one request, and a
 * processing delegate, usually ResponseProcessorHelper.ProcessAsync, writes the body and reads the
 * response. On an unauthorized error it logs out, saves the settings, asks the logon UI for
 * credentials and retries. Login itself is a separate path: CheckLogOnAsync tries candidate base
 * URLs in order through TryConnectAsync, which writes the returned key and URL back into the
 * shared settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using SelveNor.HttpHelpers;
using SelveNor.Settings;
using SelveNor.Wcf;

namespace SelveNor.Fta
{
    /// <summary>
    /// Holds a single UploaderServices created in the constructor and delegates request creation,
    /// tracing, settings and response reading to it. Dispose(bool) has an empty body here, so
    /// subclasses add their own cleanup by overriding it.
    /// </summary>
    public class Uploader : IDisposable
    {
        /// <summary>
        /// Never reassigned after construction, so Services, SettingsProvider, ContentEncoder and
        /// every request helper work on the same services instance and see the same settings.
        /// </summary>
        private readonly UploaderServices _services;

        /// <summary>
        /// Key under which GetFileDropInfoAsync registers the file-drop URI; SendToFileDropAsync
        /// looks it up again when no explicit URI is passed.
        /// </summary>
        private const string RelUrl_FileDrop = "/filedrop/api";

        /// <summary>
        /// Path sent with DELETE by DeleteSessionAsync.
        /// </summary>
        public const string DeleteSessionUrl = "/session/api/logout";

        /// <summary>
        /// A null tracer becomes a null trace file, so the reader is created without tracing
        /// instead of failing.
        /// </summary>
        public HttpResponseReader CreateHttpReader(IRequestTracer requestTracer)
        {
            return CreateHttpReader(requestTracer == null ? null : requestTracer.TraceFile);
        }

        public HttpResponseReader CreateHttpReader(SelveNor.HttpHelpers.ITraceFile traceFile)
        {
            return _services.CreateHttpReader(traceFile);
        }

        /// <summary>
        /// Read from the provider on every access, so a provider swapped through SettingsProvider
        /// takes effect at once; GetServerChunksAsync reads its policy flag from here.
        /// </summary>
        protected SharedSettings SelectedSettings
        {
            get { return Services.SettingsProvider.CurrentSettings; }
        }

        internal IContentEncodingService ContentEncoder
        {
            get { return _services.ContentEncoder; }
        }

        public UploaderServices Services
        {
            get { return _services; }
        }

        /// <summary>
        /// The setter replaces the provider on the shared services object, so later logins, logouts
        /// and saves go through the new provider.
        /// </summary>
        public ISettingsProvider SettingsProvider
        {
            get { return _services.SettingsProvider; }
            set { _services.SettingsProvider = value; }
        }

        /// <summary>
        /// Same as the two-argument constructor with noValidator set to false.
        /// </summary>
        public Uploader(IClassFactory factory)
            : this(factory, false)
        { }

        public Uploader(IClassFactory factory, bool noValidator)
        {
            _services = new UploaderServices(factory, noValidator);
        }

        // IDisposable

        protected virtual void Dispose(Boolean isDisposing)
        {
        }

        /// <summary>
        /// Standard dispose pattern: the virtual overload runs first, then finalization is
        /// suppressed.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected internal virtual void OnAttachmentUploaded(string attachmentId)
        { }

        /// <summary>
        /// Uses OriginalString, so the URI text is passed on exactly as written, relative or
        /// absolute.
        /// </summary>
        internal Task<HttpResponseData> ExecuteRequestWithLoginAsync(Uri uri)
        {
            return ExecuteRequestWithLoginAsync(uri.OriginalString);
        }

        /// <summary>
        /// Plain GET with no body, default request parameters and tracing allowed.
        /// </summary>
        internal Task<HttpResponseData> ExecuteRequestWithLoginAsync(string relativeUri)
        {
            return ExecuteRequestWithLoginAsync(relativeUri, "GET", null, false, null, null);
        }

        /// <summary>
        /// Switches the method to POST; the delegate writes the body each time a request is built,
        /// including on login retries.
        /// </summary>
        protected Task<HttpResponseData> ExecuteRequestWithLoginAsync(string relativeUri, Action<TextWriter> writePostRequest)
        {
            return ExecuteRequestWithLoginAsync(relativeUri, "POST", null, false, null, writePostRequest);
        }

        /// <summary>
        /// Helper with no reader configuration and no body writer; GetFileDropInfoAsync uses it for
        /// a bare GET.
        /// </summary>
        private ResponseProcessorHelper CreateResponseProcessorHelper()
        {
            return new ResponseProcessorHelper { Services = this.Services };
        }

        /// <summary>
        /// The helper is a struct, so its fields must be filled in before helper.ProcessAsync is
        /// turned into a delegate; later changes to the local would not reach the request.
        /// </summary>
        protected internal Task<HttpResponseData> ExecuteRequestWithLoginAsync(string relativeUri, string method, SetRequestParameters? rqParameters = null, bool noTrace = false, Action<HttpResponseReader> configureReader = null, Action<TextWriter> writeRequest = null)
        {
            var helper = new ResponseProcessorHelper { Services = this.Services, ConfigureReader = configureReader, WriteRequest = writeRequest };
            return ExecuteRequestWithLoginAsync(relativeUri, method, helper.ProcessAsync, rqParameters, noTrace);
        }

        /// <summary>
        /// Performs exactly one attempt and does no retry. GetValueOrDefault evaluates its argument
        /// first, so DefaultParameters is called even when rqParameters has a value, and that value
        /// is then used.
        /// </summary>
        private async Task<T> ExecuteRequestInnerAsync<T>(string relativeUri, string method, Func<ExecuteRequestProcessorData, Task<T>> processRequest, SetRequestParameters? rqParameters, bool noTrace)
        {
            IHttpRequestService request = Services.CreateRequest(Services.GetUri(relativeUri));
            // The tracer is skipped only when the caller asks for noTrace and verbose logging is
            // off; verbose logging overrides noTrace.
            using (IRequestTracer tracer = noTrace && !Services.EnvironmentInformation.VerboseLoggingEnabled ? null : GetRequestTracer(request))
            {
                _services.SetRequest(request, tracer, rqParameters.GetValueOrDefault(UploaderServices.DefaultParameters(request, RequestType.Unspecified)));
                request.Accept = ContentEncoder.RequestContentType;
                request.Method = method;
                // The await sits inside the using block, so the tracer stays open until the
                // processor has written the body and read the response.
                return await processRequest(new ExecuteRequestProcessorData { Request = request, Tracer = tracer });
            }
        }

        /// <summary>
        /// Only unauthorized errors, HTTP or WCF, are retried; any other exception passes straight
        /// through. With the check retry &gt; 2 there are at most four attempts. For example,
        /// failures on attempts 0, 1 and 2 each show the logon UI, and a failure on attempt 3 is
        /// rethrown.
        /// </summary>
        protected async Task<T> ExecuteRequestWithLoginAsync<T>(string relativeUri, string method, Func<ExecuteRequestProcessorData, Task<T>> processRequest, SetRequestParameters? rqParameters, bool noTrace = false)
        {
            for (int retry = 0; ; retry++)
            {
                try
                {
                    return await ExecuteRequestInnerAsync(relativeUri, method, processRequest, rqParameters, noTrace);
                }
                catch (UploadException ex) when(ex.ErrorCode == HttpErrorCode.Http_Unauthorized || ex.ErrorCode == HttpErrorCode.WcfUnauthorized)
                {
                    if (retry > 2)
                        throw;

                    // The cast requires CurrentSettings to be a SharedSettingsData, otherwise
                    // InvalidCastException replaces the unauthorized error. The logout is saved
                    // before the logon UI opens, so cleared credentials are persisted even if the
                    // user cancels.
                    ISettingsProvider settingsProvider = SettingsProvider;
                    ((SharedSettingsData)settingsProvider.CurrentSettings).Logout(false);
                    settingsProvider.Save();
                    // With no logon helper, or if the logon is declined, the original unauthorized
                    // exception is rethrown.
                    if (Services.LogonUiHelper == null || !Services.LogonUiHelper.UiShowLogon(settingsProvider, true))
                        throw;
                    // A retry happens only if the new settings carry full personal credentials;
                    // the loop then repeats with unchanged arguments.
                    if (!settingsProvider.CurrentSettings.HasFullConnectionInfoAndKeys(CheckCredentialsLevel.Personal))
                        throw;
                }
            }
        }

        /// <summary>
        /// The email is data-escaped and any '@' still in it is forced to %40. The key is read from
        /// user/api_key, and a missing or empty value throws an unexpected-response exception.
        /// </summary>
        public async Task<string> GetApiKeyForEmailAsync(string email)
        {
            HttpResponseData responseData = await ExecuteRequestWithLoginAsync("/account/api_key?email=" + Uri.EscapeDataString(email).Replace("@", "%40"), "GET", null, false, null, null);
            string data = GetAndValidate(responseData).GetData("user/api_key");
            if (string.IsNullOrEmpty(data))
                throw Services.CreateUnexpectedResponseException(responseData, Utils.LocalizeString(SelveNor.Utils.Messages.EmptyUser));
            return data;
        }

        /// <summary>
        /// Creates a parser for the response and fails if it reports any errors. For example,
        /// errors "a" and "b" become one server exception with the message "a", newline, "b"; a
        /// null or empty list returns the parser unchanged.
        /// </summary>
        internal IResponseContentParser GetAndValidate(HttpResponseData responseData)
        {
            var content = ContentEncoder.CreateParser(responseData);
            var errors = content.ReadErrors();
            if (errors != null && errors.Length > 0)
                throw Services.CreateServerException(string.Join(Environment.NewLine, errors), responseData);
            return content;
        }

        /// <summary>
        /// One login attempt against a single base URL: POST /login with a user object holding
        /// email and password. It does not go through the retry loop, so an unauthorized reply
        /// reaches CheckLogOnAsync directly. On success the key and base URL go into
        /// requestSettings and, unless auto-save is off, into the provider's settings.
        /// </summary>
        private async Task TryConnectAsync(Uri currentUrl, ISelveNorServiceRequestSettingsData requestSettings, string userPassword, bool lastAttempt)
        {
            var request = Services.CreateRequest(currentUrl, "/login");
            _services.EnableSsl(request.RequestUri);
            HttpResponseData result;
            using (var tracer = GetRequestTracer(request))
            {
                // The last candidate URL is sent as ForceSwitchUrl and earlier ones as SwitchUrl.
                _services.SetRequest(request, tracer, lastAttempt ? RequestType.ForceSwitchUrl : RequestType.SwitchUrl);
                request.ContentType = ContentEncoder.RequestContentType;
                request.Method = "POST";
                request.WithRequestWriter(delegate(TextWriter writer)
                {
                    using (IContentSerializer serializer = ContentEncoder.CreateContentSerializer("user", writer))
                    {
                        serializer.WriteField("email", requestSettings.UserName);
                        serializer.WriteField("password", userPassword);
                    }
                });
                // The response is read while the tracer is still open; parsing happens after the
                // using block ends.
                result = await ReadResponseAsync(CreateHttpReader(tracer), request);
            }
            string data = GetAndValidate(result).GetData("user/api_key");
            if (string.IsNullOrEmpty(data))
                throw _services.CreateUnexpectedResponseException(result, Utils.LocalizeString(SelveNor.Utils.Messages.EmptyUser));
            requestSettings.PersistedApiKey = data;
            requestSettings.DefaultBaseUrl = currentUrl.ToString();
            if (!_services.NoAutoSaveSettings)
            {
                ISettingsProvider provider = SettingsProvider;
                SharedSettings updateableSettings = provider.CurrentSettings;
                // Skips importing when requestSettings already is the provider's own object, which
                // would otherwise import into itself.
                if (!ReferenceEquals(updateableSettings, requestSettings))
                    updateableSettings.Import(requestSettings);
                updateableSettings.DefaultBaseUrl = currentUrl.ToString();
                provider.Save();
                // Re-reading server settings can change DefaultBaseUrl, so the URL that just
                // worked is written back and saved again if it differs.
                await _services.ReadSettingsAsync(updateableSettings);
                if (updateableSettings.DefaultBaseUrl != currentUrl.ToString())
                {
                    updateableSettings.DefaultBaseUrl = currentUrl.ToString();
                    provider.Save();
                }
            }
        }

        /// <summary>
        /// Validates input, then tries each candidate URL in turn until one login succeeds. An
        /// empty password is reported as unauthorized, and an empty candidate list as an internal
        /// error, both with the please-login message.
        /// </summary>
        public async Task CheckLogOnAsync(ISelveNorServiceRequestSettingsData requestSettings, string userPassword)
        {
            if (requestSettings == null)
                throw new ArgumentNullException("requestSettings");
            if (string.IsNullOrEmpty(userPassword))
                throw _services.CreateUploadException(new ErrorInfo()
                {
                    ErrorMessage = Utils.LocalizeString(Utils.Messages.PleaseLogin),
                    ErrorCode = HttpErrorCode.Http_Unauthorized
                });
            var uriQueue = new Queue<Uri>();
            foreach (var uri in _services.CollectUrisToTry(requestSettings.DefaultBaseUrl, requestSettings.UrlFragment))
                uriQueue.Enqueue(uri);
            if (uriQueue.Count == 0)
                throw _services.CreateUploadException(new ErrorInfo()
                {
                    ErrorMessage = Utils.LocalizeString(Utils.Messages.PleaseLogin),
                    ErrorCode = HttpErrorCode.Http_Internal_Error
                });

            // Collects every failure that has a known upload error code, so the last attempt can
            // report the most useful one instead of simply the latest.
            ExceptionInfos exceptionInfos = ExceptionInfos.Create();
            do
            {
                Uri currentUrl = uriQueue.Dequeue();
                // The queue has already been dequeued, so with three candidates the third one sees
                // a count of 0 and is marked as the last attempt.
                bool lastAttempt = uriQueue.Count == 0;
                try
                {
                    await TryConnectAsync(currentUrl, requestSettings, userPassword, lastAttempt);
                    break;
                }
                catch (Exception ex)
                {
                    HttpErrorCode? errorCode = Services.GetUploadErrorCode(ex);
                    if (errorCode != null)
                    {
                        exceptionInfos.Add(ex, errorCode.Value);
                        if (lastAttempt)
                        {
                            var descriptiveException = exceptionInfos.PickMostDescriptive();
                            // Rethrowing with throw; keeps the stack trace when the current
                            // exception is also the chosen one.
                            if (descriptiveException == ex)
                                throw;
                            throw descriptiveException;
                        }
                    }
                    else
                    {
                        // An exception with no upload error code stops the loop at once, but an
                        // earlier recorded failure, if any, is thrown instead of it.
                        Exception mostDescriptive = exceptionInfos.PickMostDescriptive();
                        if (mostDescriptive != null)
                            throw mostDescriptive;
                        throw;
                    }
                }
            } while (uriQueue.Count > 0);
        }

        internal ISelveNorServiceRequestSettings RequestSettings
        {
            get
            {
                return _services.RequestSettings;
            }
        }

        /// <summary>
        /// Delegates to the services' one-time settings read.
        /// </summary>
        public Task InitAsync()
        {
            return _services.ReadSettingsOnceAsync();
        }

        internal Task<HttpResponseData> ReadResponseAsync(string relUri, bool noTrace)
        {
            return ReadResponseAsync(relUri, "GET", null, noTrace);
        }

        internal Task<HttpResponseData> ReadResponseAsync(string relUri, string httpMethod, string requestData, bool noTrace)
        {
            return ReadResponseAsync(relUri, httpMethod, requestData, default(ExpectHttpStatus), noTrace);
        }

        /// <summary>
        /// A null or empty method is rejected. A non-null requestData is written verbatim as the
        /// body, and null means no body. The given expected status is set on the reader before the
        /// response is read, and default(ExpectHttpStatus) comes from the shorter overloads.
        /// </summary>
        internal Task<HttpResponseData> ReadResponseAsync(string relUri, string httpMethod, string requestData, ExpectHttpStatus expectHttpStatus, bool noTrace)
        {
            if (string.IsNullOrEmpty(httpMethod))
                throw new ArgumentNullException("httpMethod");
            return ExecuteRequestWithLoginAsync(relUri, httpMethod, null, noTrace, delegate(HttpResponseReader httpReader) { httpReader.ExpectHttpStatus = expectHttpStatus; }, requestData == null ? (Action<TextWriter>)null : w => w.Write(requestData));
        }

        /// <summary>
        /// Goes through the login retry loop, so createStream runs once for each attempt that gets
        /// a response stream; each stream it returns is disposed after the copy. The processor
        /// returns a null object only because the generic path needs a result type.
        /// </summary>
        public Task DownloadFileAsync(Uri url, Func<Stream> createStream)
        {
            return ExecuteRequestWithLoginAsync(url.ToString(), "GET", async r =>
                {
                    await r.Request.WithResponseStreamAsync(async stream =>
                        {
                            using (Stream saveTo = createStream())
                                await stream.CopyToAsync(saveTo);
                        });
                    return (object)null;
                },
                new SetRequestParameters() { RequestType = RequestType.OpenForReadAndWrite });
        }

        public IUploadAttachmentState UploadStateFactory
        {
            get
            {
                return _services.UploadStateFactory;
            }
        }

        /// <summary>
        /// POSTs through the retry loop, checks the response for server errors and returns the
        /// value at readXPath; a missing or empty value throws an unexpected-response exception.
        /// </summary>
        protected internal async Task<string> ExecuteRequestPostAsync(string relUrl, string readXPath, Action<TextWriter> writeRequest)
        {
            var response = await ExecuteRequestWithLoginAsync(relUrl, writeRequest);
            string data = GetAndValidate(response).GetData(readXPath);
            if (string.IsNullOrEmpty(data))
                throw Services.CreateUnexpectedResponseException(response);
            return data;
        }

        /// <summary>
        /// Serializes one request object with all seven fields, whatever their values, and returns
        /// the URL the server gives back at request/url.
        /// </summary>
        public Task<string> CreateFileRequestAsync(FileRequestParameters fileRequestParameters)
        {
            return ExecuteRequestPostAsync("/requests", "request/url", delegate(TextWriter writer) {
                using (IContentSerializer contentSerializer = ContentEncoder.CreateContentSerializer("request", writer))
                {
                    contentSerializer.WriteField("recipient", fileRequestParameters.Recipient);
                    contentSerializer.WriteField("subject", fileRequestParameters.Subject);
                    contentSerializer.WriteField("message", fileRequestParameters.Message);
                    contentSerializer.WriteField("send_email", fileRequestParameters.SendEmail);
                    contentSerializer.WriteField("expires_at", fileRequestParameters.ExpiresAt);
                    contentSerializer.WriteField("multiuse", fileRequestParameters.Multiuse);
                    contentSerializer.WriteField("bcc_myself", fileRequestParameters.BccMyself);
                }
            });
        }

        /// <summary>
        /// Gets the chunks the server already holds for this upload. Unless the DisableCheckChunks
        /// policy is true (a missing value counts as false), it asks the server for the list, and a
        /// failure there is only traced. If that yields nothing, it probes locally successful
        /// chunks one by one. Returns null when nothing is confirmed.
        /// </summary>
        internal async Task<ChunkInfoElement[]> GetServerChunksAsync(UploadAttachmentSession uploadSession, ISelveNorServiceRequestSettings set, ChunkInfo[] chunks)
        {
            ChunkInfoElement[] serverChunks = null;
            string fileAlias = uploadSession.FileAlias;
            if (!SettingsHelper.GetBoolPolicySetting(SelectedSettings, "DisableCheckChunks").GetValueOrDefault())
            {
                try
                {
                    serverChunks = await GetChunkInfoAsync(uploadSession.FileAlias);
                }
                catch (Exception ex)
                {
                    Utils.Trace(ex);
                }
            }
            if (serverChunks == null)
            {
                // The upload interface gets the file alias and the chunk range from 0 to
                // ChunkCount before any check URL is built from it, and it is disposed once
                // probing ends.
                using (IUploadInterface uploadInterface = Services.CreateUploadInterface())
                {
                    uploadInterface.SetChunkData(fileAlias, 0, uploadSession.ChunkCount);
                    var confirmedIds = new List<ChunkInfoElement>();
                    foreach (var checkChunk in chunks)
                    {
                        // Chunks not marked Success are skipped without ending the probe. For
                        // example, states Success, Failed, Success probe the first and third
                        // chunks only.
                        if (checkChunk.State == ChunkUploadState.Success)
                        {
                            var requestUri = uploadInterface.CheckChunkRequestUrl(checkChunk.Element);
                            // A chunk without a check URL, or whose URL does not resolve, is
                            // skipped and probing goes on.
                            if (!string.IsNullOrEmpty(requestUri))
                            {
                                try
                                {
                                    var uri = set.GetUri(requestUri);
                                    if (uri != null)
                                    {
                                        // A 200 counts as present. A 206 or an unexpected status
                                        // stops probing, so only the leading run of confirmed
                                        // chunks is reported.
                                        if ((await DetectChunkExistsAsync(uri)) ?? false)
                                            confirmedIds.Add(new ChunkInfoElement { Id = checkChunk.Element.Id, Size = checkChunk.Element.Size });
                                        else
                                            break;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Any probe failure is traced and ends probing, leaving the
                                    // chunks confirmed so far.
                                    Utils.Trace(ex);
                                    break;
                                }
                            }
                        }
                    }
                    // An empty list leaves serverChunks null rather than an empty array.
                    if (confirmedIds.Any())
                        serverChunks = confirmedIds.ToArray();
                }
            }
            return serverChunks;
        }

        /// <summary>
        /// Maps the probe's status code: 200 gives true, 206 gives false, and any other code gives
        /// null. The caller treats null like false. The request goes through the login retry loop,
        /// so an unauthorized probe can trigger the logon UI.
        /// </summary>
        private async Task<bool?> DetectChunkExistsAsync(Uri checkUri)
        {
            HttpResponseData result = await ExecuteRequestWithLoginAsync(checkUri.ToString(), "GET", null, false, delegate(HttpResponseReader httpReader)
            {
                httpReader.ExpectHttpStatus = (ExpectHttpStatus)999;
            }, null);
            int status = result.StatusCode;
            switch (status)
            {
                case 200: return true;
                case 206: return false;
            }
            return null;
        }

        private async Task<ChunkInfoElement[]> GetChunkInfoAsync(string name)
        {
            // The file alias is data-escaped into the query; parsing the chunk list is left to the
            // content encoder.
            HttpResponseData result = await ExecuteRequestWithLoginAsync("/attachments/available_chunks?filename=" + Uri.EscapeDataString(name), "GET", null, false, delegate (HttpResponseReader httpReader)
            {
                httpReader.ExpectHttpStatus = (ExpectHttpStatus)404;
            }, null);
            return ContentEncoder.ParseGetChunksResponse(result);
        }

        internal IRequestTracer GetRequestTracer(IHttpRequestService request)
        {
            return _services.GetRequestTracer(request);
        }

        /// <summary>
        /// Used by SendToFileDropAsync to put the key into the message body instead of
        /// authenticating through the retry loop.
        /// </summary>
        private string GetApiKey()
        {
            return _services.GetApiKey();
        }

        /// <summary>
        /// Calls the inner executor directly with AuthenticateRequest false, so there is no logon
        /// retry and no server-error check. It builds fresh, non-updateable settings from the
        /// response, registers the URI as the file-drop endpoint and installs these settings as the
        /// services' request settings, replacing the previous ones.
        /// </summary>
        public async Task<SharedSettings> GetFileDropInfoAsync(Uri uri)
        {
            ResponseProcessorHelper helper = CreateResponseProcessorHelper();
            HttpResponseData rsult = await ExecuteRequestInnerAsync(uri.OriginalString, "GET", helper.ProcessAsync,
                new SetRequestParameters() { AuthenticateRequest = false }, false);
            var srData = ContentEncoder.CreateParser(rsult);
            var settings = Services.CreateNewSettings();
            settings.OnetimeApiKey = srData.GetData("filedrop/api_key");
            settings.IsNotUpdateable = true;
            settings.DefaultBaseUrl = uri.ToString();
            settings.RegisterUri(RelUrl_FileDrop, uri);
            long l;
            // NumberStyles.None accepts only plain digits. For example, "250" sets the limit,
            // while "-1", " 250" or "1,000" fail and leave the default in place; the version
            // number is parsed the same way.
            if (long.TryParse(srData.GetData("filedrop/max_upload_size"), NumberStyles.None, CultureInfo.InvariantCulture, out l))
                settings.MaxMbSize = l;
            int i;
            if (int.TryParse(srData.GetData("filedrop/version_numeric"), NumberStyles.None, CultureInfo.InvariantCulture, out i))
                settings.ServerVersionSequenceNumber = i;
            // The first list present wins: blocked_extensions, then invalid_extensions, then the
            // default already in the settings; accepted file types follow the same order.
            settings.BlockedExtensionsArray = ParseList(srData, "filedrop/blocked_extensions") ??
                                              ParseList(srData, "filedrop/invalid_extensions") ??
                                              settings.BlockedExtensionsArray;
            settings.AcceptedFileTypes = ParseList(srData, "filedrop/accepted_filetypes") ??
                                         ParseList(srData, "filedrop/limited_extensions") ??
                                         settings.AcceptedFileTypes;
            _services.RequestSettings = settings;
            return settings;
        }

        /// <summary>
        /// Returns null for a missing or empty value so the ?? chains move on. For example, "exe,
        /// bat" splits to exe and bat. A value made only of separators, such as ",", gives an empty
        /// array, which is not null and so stops the chain.
        /// </summary>
        private static string[] ParseList(IResponseContentParser helper, string path)
        {
            string v = helper.GetData(path);
            if (string.IsNullOrEmpty(v))
                return null;
            return v.Split(_separators, StringSplitOptions.RemoveEmptyEntries);
        }

        private static readonly char[] _separators = new char[] { ',', ' ' };

        /// <summary>
        /// A null URI makes the other overload use the file-drop URI registered in the settings.
        /// </summary>
        public Task<HttpResponseData> SendToFileDropAsync(string from, string subject, string body, IEnumerable<string> sourceAttachments, IEnumerable<KeyValuePair<string, string>> requestParameters)
        {
            return SendToFileDropAsync((Uri)null, from, subject, body, sourceAttachments, requestParameters);
        }

        /// <summary>
        /// Sends one attempt with no logon retry. The body is a message object holding the API key,
        /// the sender, the subject, body and attachments, and then each extra parameter as its own
        /// field. Extra fields are written after the standard ones. The raw response is returned
        /// without checking it for server errors.
        /// </summary>
        public async Task<HttpResponseData> SendToFileDropAsync(Uri uri, string from, string subject, string body, IEnumerable<string> sourceAttachments, IEnumerable<KeyValuePair<string, string>> requestParameters)
        {
            ISelveNorServiceRequestSettings settings = await Services.ReadSettingsOnceAsync();
            IHttpRequestService request = Services.CreateRequest(uri ?? settings.GetUri(RelUrl_FileDrop));
            using (var tracer = GetRequestTracer(request))
            {
                request.ContentType = ContentEncoder.RequestContentType;
                request.Method = "POST";
                Services.SetRequest(request, tracer, new SetRequestParameters() { AuthenticateRequest = true, RequestType = RequestType.Unspecified });
                // The writer is wrapped by the tracer so the posted body can be traced.
                request.WithRequestWriter(delegate (TextWriter coreWriter)
                {
                    using (TextWriter writer = tracer.GetWriter(coreWriter))
                    {
                        using (IContentSerializer contentSerializer = ContentEncoder.CreateContentSerializer("message", writer))
                        {
                            contentSerializer.WriteField("api_key", GetApiKey());
                            contentSerializer.WriteField("from", from);
                            Write(contentSerializer, subject, body, sourceAttachments);
                            if (requestParameters != null)
                            {
                                foreach (var kvp in requestParameters)
                                    contentSerializer.WriteField(kvp.Key, kvp.Value);
                            }
                        }
                    }
                });
                var reader = CreateHttpReader(tracer);
                return await ReadResponseAsync(reader, request);
            }
        }

        /// <summary>
        /// Default returns the ids unchanged; overrides can map source attachments to server ids
        /// before they are written.
        /// </summary>
        protected virtual IEnumerable<string> ResolveAttachments(IEnumerable<string> sourceAttachments)
        {
            return sourceAttachments;
        }

        /// <summary>
        /// Uses the given settings when they are SharedSettings and otherwise the provider's
        /// current settings; when neither exists it falls back to Guests.
        /// </summary>
        private SecureOption GetDefaultSecureOption(ISelveNorServiceRequestSettings requestSettings)
        {
            SharedSettings settings = requestSettings as SharedSettings ?? SettingsProvider.CurrentSettings;
            return settings != null ? settings.DefaultSecureOptions : SecureOption.Guests;
        }

        /// <summary>
        /// POSTs the message through the login retry loop and turns the reply into footnote text.
        /// The expiry is written as a date only, with a four-digit year and two-digit month and
        /// day, so month 3 and day 7 become 03 and 07 and the time is dropped. expires_after is
        /// written only when the count is above zero.
        /// </summary>
        public async Task<FootnoteInfo?> SendMessageAsync(SendMessageInfo messageInfo, SendMessageOptions options, IEnumerable<string> sourceAttachments)
        {
            HttpResponseData responseData = await ExecuteRequestWithLoginAsync("/message", delegate(TextWriter writer)
            {
                using (IContentSerializer messageSerializer = ContentEncoder.CreateContentSerializer("message", writer))
                {
                    messageSerializer.WriteArray("recipients", "recipient", messageInfo.RecipientsTo);
                    messageSerializer.WriteArray("cc", "cc", messageInfo.RecipientsCc);
                    messageSerializer.WriteArray("bcc", "bcc", messageInfo.RecipientsBcc);
                    if (!string.IsNullOrEmpty(messageInfo.Sender))
                        messageSerializer.WriteField("sender", messageInfo.Sender);
                    if (options.ExpiresAt != null)
                        messageSerializer.WriteField("expires_at", string.Format(CultureInfo.InvariantCulture, "{0:0000}-{1:00}-{2:00}", options.ExpiresAt.Value.Year, options.ExpiresAt.Value.Month, options.ExpiresAt.Value.Day));
                    if (options.ExpiresAfterDownloads > 0)
                        messageSerializer.WriteField("expires_after", options.ExpiresAfterDownloads);
                    Write(messageSerializer, messageInfo.Subject, messageInfo.HtmlBody, sourceAttachments);
                    messageSerializer.WriteField("send_email", options.NotifyRecipients != 0);
                    messageSerializer.WriteField("private_message", options.PrivateMessage);
                    // Because SecureOption is nullable, a null option differs from
                    // default(SecureOption), so require_login is true when no option is given;
                    // authorization then falls back to the default from the settings.
                    messageSerializer.WriteField("require_login", options.SecureOption != default(SecureOption));
                    messageSerializer.WriteField("authorization", (int)(options.SecureOption ?? GetDefaultSecureOption(_services.RequestSettings)));
                }
            });
            return ParseAsFootnote(responseData);
        }

        /// <summary>
        /// Server errors and parse failures are not thrown directly. They are passed to
        /// NotifyParseException, and any exception from that call is swallowed. Only an empty
        /// footnote then throws an unexpected-response exception, so this method returns a value or
        /// throws and never returns null.
        /// </summary>
        private FootnoteInfo? ParseAsFootnote(HttpResponseData response)
        {
            FootnoteInfo footerInfo = default(FootnoteInfo);
            try
            {
                IResponseContentParser content = GetAndValidate(response);
                string plaintext = content.GetData("message/plain");
                if (plaintext != null)
                    footerInfo.Plaintext = plaintext.Replace("\r", "").Replace("\n", Environment.NewLine);
                string html = content.GetData("message/html");
                if (html != null)
                    footerInfo.Html = html;
            }
            catch (Exception ex)
            {
                try
                {
                    Services.NotifyParseException(response, ex);
                }
                catch (Exception)
                {
                }
            }
            if (footerInfo.IsEmpty)
                throw _services.CreateUnexpectedResponseException(response);
            return footerInfo;
        }

        /// <summary>
        /// The subject is written as text and the body as HTML, followed by the attachment id
        /// array, which is enumerated here while the serializer writes it.
        /// </summary>
        private void Write(IContentSerializer writer, string subject, string body, IEnumerable<string> sourceAttachments)
        {
            writer.WriteField("subject", subject, TextMode.Text);
            writer.WriteField("message", body, TextMode.Html);
            writer.WriteArray("attachments", "attachment", ResolveAndConfirmAttachments(sourceAttachments));
        }

        /// <summary>
        /// A lazy iterator: each id is confirmed only after the serializer has taken it and asks
        /// for the next one, so the last id is confirmed when enumeration completes. If enumeration
        /// stops early, the remaining ids are never confirmed.
        /// </summary>
        private IEnumerable<string> ResolveAndConfirmAttachments(IEnumerable<string> sourceAttachments)
        {
            var atts = ResolveAttachments(sourceAttachments);
            if (atts != null)
            {
                foreach (var attachmentId in atts)
                {
                    yield return attachmentId;
                    ConfirmAttachmentUsage(attachmentId);
                }
            }
        }

        /// <summary>
        /// By default each attachment, once written into a request, is dropped from the upload
        /// state.
        /// </summary>
        protected virtual void ConfirmAttachmentUsage(string attachmentId)
        {
            UploadStateFactory.DropAttachment(attachmentId);
        }

        private Task<HttpResponseData> ReadResponseAsync(HttpResponseReader reader, IHttpRequestService request)
        {
            return _services.ReadResponseAsync(reader, request);
        }

        /// <summary>
        /// Goes through the login retry loop, so an unauthorized reply to the logout can still show
        /// the logon UI.
        /// </summary>
        public Task DeleteSessionAsync()
        {
            return ReadResponseAsync(DeleteSessionUrl, "DELETE", null, false);
        }

        /// <summary>
        /// A single unauthenticated attempt: SetRequest is not called and there is no retry. Only
        /// status 200 marks the server as supported and parses its settings, with a missing
        /// api_enabled counting as false. Any other status returns Supported set to false.
        /// Exceptions are always rethrown, and they are traced only when their base exception is
        /// neither a WebException nor a ProtocolViolationException.
        /// </summary>
        public async Task<ServerCapabilitiesInfo> GetServerCapabilitiesAsync(Uri uri)
        {
            try
            {
                var request = Services.CreateRequest(uri);
                using (var tracer = GetRequestTracer(request))
                {
                    request.Accept = ContentEncoder.RequestContentType;
                    var reader = CreateHttpReader(tracer);
                    var responseData = await ReadResponseAsync(reader, request);
                    if (responseData.StatusCode == (int)HttpStatusCode.OK)
                    {
                        var parser = ContentEncoder.CreateParser(responseData);
                        return new ServerCapabilitiesInfo
                        {
                            Supported = true,
                            ApiEnabled = parser.GetDataBool("settings/api_enabled") ?? false,
                            WebAuthUrl = parser.GetData("settings/api_web/auth_url"),
                            WebLogoutUrl = parser.GetData("settings/api_web/logout_url"),
                            SamlAuthUrl = parser.GetData("settings/api_web/saml_auth_url"),
                            SamlLogoutUrl = parser.GetData("settings/api_web/saml_logout_url"),
                            SAML = Utils.ParseEnum(parser.GetData("settings/api_web/saml_authentication"), ServerSAML.Supported),
                            Message = parser.GetData("message")
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                Exception bex = ex.GetBaseException();
                if (!(bex is WebException) && !(bex is ProtocolViolationException))
                    Utils.Trace(ex);
                throw;
            }
            return new ServerCapabilitiesInfo
            {
                Supported = false
            };
        }

        /// <summary>
        /// Default request processor: when a body writer is set it sets the content type and writes
        /// through the tracer, then builds a reader tied to the trace file, applies the optional
        /// reader configuration and reads the response.
        /// </summary>
        private struct ResponseProcessorHelper
        {
            public UploaderServices Services { get; set; }

            public Action<HttpResponseReader> ConfigureReader { get; set; }

            public Action<TextWriter> WriteRequest { get; set; }

            public Task<HttpResponseData> ProcessAsync(ExecuteRequestProcessorData data)
            {
                IHttpRequestService req = data.Request;
                Action<TextWriter> writer = WriteRequest;
                if (writer != null)
                {
                    req.ContentType = Services.ContentEncoder.RequestContentType;
                    req.WithRequestWriter(delegate(TextWriter w)
                        {
                            // data.Tracer may be null, so the plain writer is used in that case,
                            // as the reader creation below also checks it.
                            using (TextWriter convertedWriter = data.Tracer == null ? w : data.Tracer.GetWriter(w))
                            {
                                writer(convertedWriter);
                                // Flushes before disposal so text buffered by a tracing wrapper
                                // reaches the underlying request writer.
                                convertedWriter.Flush();
                            }
                        });
                }
                HttpResponseReader reader = Services.CreateHttpReader(data.Tracer == null ? null : data.Tracer.TraceFile);
                if (ConfigureReader != null)
                    ConfigureReader(reader);
                return Services.ReadResponseAsync(reader, req);
            }
        }

        /// <summary>
        /// Passed to each processing delegate; Tracer is null when tracing was skipped for the
        /// request.
        /// </summary>
        protected struct ExecuteRequestProcessorData
        {
            public IHttpRequestService Request { get; set; }

            public IRequestTracer Tracer { get; set; }
        }

        private struct ExceptionInfos
        {
            private List<KeyValuePair<Exception, HttpErrorCode>> all;

            /// <summary>
            /// Must be used instead of default(ExceptionInfos), whose list is null and would make
            /// Add throw NullReferenceException.
            /// </summary>
            public static ExceptionInfos Create()
            {
                return new ExceptionInfos { all = new List<KeyValuePair<Exception, HttpErrorCode>>() };
            }

            public void Add(Exception ex, HttpErrorCode code)
            {
                this.all.Add(new KeyValuePair<Exception, HttpErrorCode>(ex, code));
            }

            /// <summary>
            /// Returns null when nothing was recorded, otherwise the first exception with a
            /// non-zero error code, else the first recorded one. For example, codes 0, X and Y with
            /// X and Y non-zero pick X's exception. FirstOrDefault yields a pair with a null key
            /// when none match, which makes ?? fall back.
            /// </summary>
            public Exception PickMostDescriptive()
            {
                if (this.all.Count == 0)
                    return null;
                var pair = this.all.FirstOrDefault(a => (int)a.Value != 0);
                return pair.Key ?? this.all[0].Key;
            }
        }
    }
}
