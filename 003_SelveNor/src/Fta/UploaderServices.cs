/*
 * Gathers what an uploader needs for HTTP calls: it builds requests, adds Basic authorization,
 * reads and logs responses, downloads and caches account settings, and maps failures to
 * exceptions. Collaborators come from the CoreLogic wrapper, either at construction or lazily on
 * first use of a property. Request settings come from an override when one is set, and otherwise
 * from the settings provider's current settings; the API key and the cached upload state follow
 * the same choice. A typical call creates a request, passes it to SetRequest to add headers, then
 * reads it through ReadResponseAsync.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using SelveNor.HttpHelpers;
using SelveNor.Settings;

namespace SelveNor.Fta
{
    public class UploaderServices
    {
        private readonly CoreLogic factory;
        private readonly IExceptionFactory exceptionFactory;
        private readonly ILocalFileProvider fileProvider;
        private readonly ISharedSettingsValueProvider sharedSettings;
        private readonly ISettingsValidatorService? validator;
        private readonly IHttpsConfigurationService httpsService;
        private IHttpRequestServiceFactory requestFactory;
        /// <summary>
        /// Measures the time since settings were last downloaded; together with keySettingsRead it
        /// decides when ReadSettingsOnceAsync must fetch again.
        /// </summary>
        private readonly Stopwatch settingsWatch = new();
        /// <summary>
        /// API key used for the last settings download; a different key forces a new download.
        /// </summary>
        private string? keySettingsRead;
        /// <summary>
        /// Snapshot of the request settings that the cached upload state was built for, used only
        /// to detect that the settings changed.
        /// </summary>
        private ServiceInfo? uploadStateCache;
        private IUploadAttachmentState? uploadStateFactory;
        /// <summary>
        /// When set, takes priority over the provider's settings for RequestSettings and for the
        /// API key.
        /// </summary>
        private ISelveNorServiceRequestSettings? overriddenSettings;
        private ISettingsProvider? settings;
        private IContentEncodingService? _xmlEncoder;
        private SettingsProviderWorker worker;
        private ILogonUiHelper? logonUiHelper;
        private readonly IEnvironmentInformation environmentInformation;

        public Func<string, Task>? VerboseLogger { get; set; }

        /// <summary>
        /// Builds the log text only when a logger is set, so formatting is skipped otherwise; a
        /// logger that returns a null task is treated as finished.
        /// </summary>
        private Task LogVerboseAsync(Func<string> getData)
        {
            if (VerboseLogger is { } logger)
            {
                var loggerTask = logger(getData());
                if (loggerTask is { } task)
                {
                    return task;
                }
            }

            return Task.CompletedTask;
        }

        public async Task<HttpResponseData> ReadResponseAsync(HttpResponseReader reader,
            IHttpRequestService request)
        {
            if (reader is null)
            {
                throw new ArgumentNullException(nameof(reader));
            }

            // Logs the method, URI and headers before the request is read, with the Authorization
            // value replaced by (masked) so the key is kept out of the log.
            await LogVerboseAsync(() =>
            {
                var requestHeaders = string.Join(Environment.NewLine, request.Headers.Select(k => string.Join(": ",
                    k.Key, k.Key == "Authorization" ? "(masked)" : k.Value)));

                var requestInfo = string.Join(" ", request.Method, request.RequestUri) + Environment.NewLine +
                                  requestHeaders;
                return requestInfo;
            });

            HttpResponseData data;
            try
            {
                data = await reader.ReadResponseDataAsync(request);
                // Content type and body are logged only after a successful read.
                await LogVerboseAsync(() => string.Join(Environment.NewLine,
                    string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "Response is of type {0}", data.ContentType), data.Response));
            }
            catch (Exception ex)
            {
                // The failure is logged with the URI and message, then rethrown unchanged so
                // callers still receive the original exception.
                await LogVerboseAsync(() => string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "Request to '{0}' failed with error '{1}'", request.RequestUri, ex.Message));
                throw;
            }

            return data;
        }

        internal ILocalFileProvider FileProvider => fileProvider;

        /// <summary>
        /// Writes the full exception to the trace, but shows the user only a generic message
        /// followed by the raw response body.
        /// </summary>
        internal void NotifyParseException(HttpResponseData response, Exception ex)
        {
            Utils.TraceError(Utils.Format("Error while loading response: {0}\r\n{1}",
                response, ex.ToString()));
            factory.UiHelper.UiNotifyError(Utils.Messages.GenericHttpError +
                                           Environment.NewLine + Environment.NewLine + response.Response);
        }

        public SharedSettings CreateNewSettings()
        {
            SharedSettings set = new SharedSettings();
            factory.Factory.Buildup(set, true);
            return set;
        }

        public HttpErrorCode? GetUploadErrorCode(Exception ex) => exceptionFactory.GetUploadErrorCode(ex);

        public Exception CreateUploadException(ErrorInfo info, Exception? ex = null) => exceptionFactory.CreateUploadException(info, ex);

        public Exception CreateUnexpectedResponseException(HttpResponseData response)
        {
            return CreateUnexpectedResponseException(response, null, null);
        }

        public Exception CreateServerException(string message, HttpResponseData response) => exceptionFactory.CreateServerException(message, response);

        /// <summary>
        /// A null, empty or whitespace comment falls back to the plain variant, so callers can pass
        /// a comment unconditionally.
        /// </summary>
        public Exception CreateUnexpectedResponseException(HttpResponseData response, string? comment, Exception? innerException = null)
        {
            if (string.IsNullOrWhiteSpace(comment))
            {
                return exceptionFactory.CreateUnexpectedResponseException(response, innerException);
            }

            return exceptionFactory.CreateUnexpectedResponseExceptionWithComment(response, comment!, innerException);
        }

        /// <summary>
        /// Any exception the factory maps to an error code counts as an upload error. For
        /// authentication or forbidden errors, when the settings are updatable and hold a persisted
        /// key, the key is cleared, the settings are saved and the logon UI is shown, so the
        /// rejected key is not reused. Other codes simply return true.
        /// </summary>
        public bool IsUploadException(Exception ex)
        {
            var nerrorCode = exceptionFactory.GetUploadErrorCode(ex);
            if (nerrorCode is HttpErrorCode errorCode)
            {
                switch (errorCode)
                {
                    case HttpErrorCode.AuthenticationError:
                    case HttpErrorCode.Forbidden:
                        var set = RequestSettings;
                        if (!set.IsNotUpdateable && !string.IsNullOrEmpty(set.PersistedApiKey))
                        {
                            set.PersistedApiKey = "";
                            SettingsProvider.Save();
                            factory.LogonUiHelper.UiShowLogon(SettingsProvider, false);
                        }
                        break;
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Downloads settings at most once per key and time window. A fetch happens when the
        /// resolved key differs from the one last used, or when more than ServerSettingsTtlMinutes
        /// have passed (60 if the policy is unset). Example: same key, 30 minutes elapsed, TTL 60
        /// gives no fetch; 61 minutes gives a fetch. Non-updatable settings are returned without
        /// fetching.
        /// </summary>
        internal async Task<ISelveNorServiceRequestSettings> ReadSettingsOnceAsync()
        {
            var set = RequestSettings;
            if (!set.IsNotUpdateable)
            {
                var key = set.ResolvedApiKey;

                if (keySettingsRead != key
                    || settingsWatch.Elapsed.TotalMinutes >
                    (SettingsHelper.GetIntPolicySetting(set.Settings, "ServerSettingsTtlMinutes") ?? 60))
                {
                    // Key and timer are updated before the download, so a failed download is not
                    // retried until the key changes or the window expires again.
                    keySettingsRead = key;
                    settingsWatch.Restart();
                    await ReadSettingsAsync(set);
                }
            }

            return set;
        }

        /// <summary>
        /// Fetches the account URI with an authenticated GET-only request, since DefaultParameters
        /// authenticates every path except the root and login, then saves the settings unless
        /// NoAutoSaveSettings is set.
        /// </summary>
        public async Task ReadSettingsAsync(ISelveNorServiceRequestSettingsData requestSettings)
        {
            if (requestSettings is null)
            {
                throw new ArgumentNullException(nameof(requestSettings));
            }

            var targetUri = requestSettings.GetUri("account");
            // Applies the HTTPS configuration for this URI before the request is created.
            EnableSsl(targetUri);

            var request = CreateRequest(targetUri);
            using (var tracer = GetRequestTracer(request))
            {
                SetRequest(request, tracer);
                try
                {
                    await ReadSettingsAsync(request, tracer.TraceFile);
                }
                catch
                {
                    // The failure is swallowed only when TolerateReadSettingsFailure is set and a
                    // one-time or persisted key exists; with no key, or without tolerance, it is
                    // rethrown. After a swallowed failure the settings are still saved below.
                    if (!TolerateReadSettingsFailure ||
                        (string.IsNullOrEmpty(requestSettings.OnetimeApiKey) &&
                         string.IsNullOrEmpty(requestSettings.PersistedApiKey)))
                    {
                        throw;
                    }
                }
            }

            if (!NoAutoSaveSettings)
            {
                SettingsProvider.Save();
            }
        }

        public bool TolerateReadSettingsFailure { get; set; }

        public bool NoAutoSaveSettings { get; set; }

        /// <summary>
        /// Public entry point that treats the request as GET-only and decides authorization from
        /// its path.
        /// </summary>
        public void SetRequest(IHttpRequestService request, IRequestTracer audit)
        {
            SetRequest(request, audit, RequestType.GetOnly);
        }

        internal void SetRequest(IHttpRequestService rq, IRequestTracer? sbAudit, RequestType requestType)
        {
            SetRequest(rq, sbAudit, DefaultParameters(rq, requestType));
        }

        /// <summary>
        /// Paths other than the root and 'login' are authenticated. Example: a URI ending in
        /// '/login/' trims to 'login' and gets no header; one ending in '/account' trims to
        /// 'account' and gets one.
        /// </summary>
        internal static SetRequestParameters DefaultParameters(IHttpRequestService rq, RequestType requestType = RequestType.GetOnly)
        {
            var absPath = rq.RequestUri.AbsolutePath.Trim('/');
            bool auth = !string.IsNullOrEmpty(absPath) && absPath != "login";
            return new SetRequestParameters { RequestType = requestType, AuthenticateRequest = auth };
        }

        internal void SetRequest(IHttpRequestService rq, IRequestTracer? sbAudit, SetRequestParameters parameters)
        {
            if (parameters.AuthenticateRequest)
            {
                // GetApiKey throws an authentication upload error when no key can be obtained, so
                // an authenticated request is never sent without a header.
                string apiKey = GetApiKey();
                // Basic credentials carry the key as the user name and 'x' as the password, UTF-8
                // encoded and then Base64 encoded.
                var credentials = "Basic " + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(apiKey + ":x"));
                rq.Authorization = credentials;
                if (sbAudit != null)
                {
                    // The trace receives the header only in the form chosen by
                    // FormatLoggedAuthenticationHeader.
                    sbAudit.WriteLine(string.Format(System.Globalization.CultureInfo.CurrentCulture,
                        "Setting header: Authorization={0}", FormatLoggedAuthenticationHeader(credentials)));
                }
            }

            rq.UseWindowsLoginCredentials = false;
            var requestType = parameters.RequestType;

            // Accept comes from the content encoder so that responses arrive in the format its
            // parser reads; PrepareRequest runs last, after the headers are set.
            rq.Accept = ContentEncoder.RequestContentType;
            rq.PrepareRequest(requestType);
        }

        /// <summary>
        /// Returns the full header only when the LogAuthenticationHeader policy is explicitly true;
        /// when it is false or unset, only the first character is kept, e.g. 'B(masked)' for a
        /// Basic header.
        /// </summary>
        private string FormatLoggedAuthenticationHeader(string headerValue)
        {
            if (SettingsHelper.GetBoolPolicySetting(SettingsProvider.CurrentSettings, "LogAuthenticationHeader") == true)
            {
                return headerValue;
            }
            else
            {
                return headerValue[0].ToString() + "(masked)";
            }
        }

        public Uri GetUri(string relativePath)
        {
            return RequestSettings.GetUri(relativePath);
        }

        /// <summary>
        /// Reuses the cached upload state until the current request settings no longer match the
        /// snapshot taken when it was created; then a new one is created and the snapshot is
        /// refreshed. Both fields are assigned together, so a non-null state always has a snapshot.
        /// </summary>
        public IUploadAttachmentState UploadStateFactory
        {
            get
            {
                var set = RequestSettings;
                if (uploadStateFactory != null && !uploadStateCache!.Value.IsSameAs(set))
                {
                    uploadStateFactory = null;
                }

                if (uploadStateFactory == null)
                {
                    factory.CreatePolicy(out uploadStateFactory);
                    uploadStateCache = new ServiceInfo(set);
                }
                return uploadStateFactory;
            }
        }

        /// <summary>
        /// Prefers the override's key. Otherwise, when a validator exists, blocks on an automatic
        /// sign-in attempt and then reads the provider's key, throwing an authentication upload
        /// error if there is still none.
        /// </summary>
        internal string GetApiKey()
        {
            var key = overriddenSettings?.ResolvedApiKey;
            if (!string.IsNullOrEmpty(key))
            {
                return key!;
            }

            if (validator != null)
            {
                Utils.TaskWait(() => validator.AttemptAutoSignInAsync(SettingsProvider, false));
            }

            key = SettingsProvider.CurrentSettings.ResolvedApiKey;
            if (string.IsNullOrEmpty(key))
            {
                throw CreateUploadException(
                    new ErrorInfo { ErrorMessage = Utils.LocalizeString(Utils.Messages.CannotObtainApiKeyNoDetails), ErrorCode = HttpErrorCode.AuthenticationError } ,
                    null);
            }
            return key!;
        }

        public ErrorInfo GetErrorInfo(Exception ex)
        {
            return factory.ErrorConverter.GetErrorInfo(ex);
        }

        public ISelveNorServiceRequestSettings RequestSettings
        {
            // Assigning null restores the provider's current settings.
            get => overriddenSettings ?? SettingsProvider.CurrentSettings.RequestSettings;
            set => overriddenSettings = value;
        }

        public ISettingsProvider SettingsProvider
        {
            get
            {
                // Created through the factory on first read unless a provider was assigned.
                if (settings == null)
                {
                    factory.CreatePolicy(out settings);
                }

                return settings!;
            }
            set => settings = value;
        }

        public IContentEncodingService ContentEncoder
        {
            get
            {
                if (_xmlEncoder == null)
                {
                    factory.CreatePolicy(out _xmlEncoder);
                }
                return _xmlEncoder!;
            }
        }

        public IRequestTracer GetRequestTracer(IHttpRequestService request) => factory.TracingModule.GetRequestTracer(request);

        public ILogonUiHelper LogonUiHelper => factory.Ensure(ref logonUiHelper);

        /// <summary>
        /// The HTTPS service is created and applied with no URI before any other policy. The
        /// validator is created only when noValidator is false; otherwise it stays null and
        /// GetApiKey skips automatic sign-in.
        /// </summary>
        public UploaderServices(IClassFactory factory, bool noValidator)
        {
            this.factory = new CoreLogic(factory);
            this.factory.CreatePolicy(out httpsService);
            EnableSsl(null);

            this.factory.CreatePolicy(out exceptionFactory);
            this.factory.CreatePolicy(out fileProvider);
            this.factory.CreatePolicy(out sharedSettings);
            this.factory.CreatePolicy(out worker);
            if (!noValidator)
            {
                this.factory.CreatePolicy(out validator);
            }
            this.factory.CreatePolicy(out environmentInformation);
            this.factory.CreatePolicy(out requestFactory);
        }

        public IEnvironmentInformation EnvironmentInformation => environmentInformation;

        public void EnableSsl(Uri? uri) => httpsService.EnableSSL(uri);

        public IUploadInterface CreateUploadInterface()
        {
            factory.CreatePolicy<IUploadInterface>(out var ui);
            return ui;
        }

        /// <summary>
        /// Each call creates a new reader and attaches the given trace, which may be null.
        /// </summary>
        public HttpResponseReader CreateHttpReader(ITraceFile? trace)
        {
            factory.CreatePolicy<HttpResponseReader>(out var reader);
            reader.Tracer = trace;
            return reader;
        }

        public IEnumerable<Uri> CollectUrisToTry(string? defaultBaseUrl, string? urlFragment)
        {
            bool defaultBaseTried = false;
            if (!string.IsNullOrEmpty(defaultBaseUrl) &&
                Uri.TryCreate(defaultBaseUrl, UriKind.Absolute, out var defaultUri))
            {
                yield return defaultUri!;
                defaultBaseTried = true;
            }

            if (!defaultBaseTried)
            {
                var url = urlFragment;
                if (string.IsNullOrEmpty(url))
                {
                    url = defaultBaseUrl;
                }

                if (!string.IsNullOrEmpty(url))
                {
                    var urlObject = UrlAndProtocol.Parse(url!);
                    var httpsUrl = urlObject.WithProtocol("https").ToUri();
                    factory.CreatePolicy(out IHttpsConfigurationService httpsHelper);
                    try
                    {
                        if (!httpsHelper.CheckHttpsRequestUri(httpsUrl))
                        {
                            httpsUrl = null;
                        }
                    }
                    catch
                    {
                        httpsUrl = null;
                    }

                    if (httpsUrl != null)
                    {
                        yield return httpsUrl;
                    }

                    yield return urlObject.WithProtocol("http").ToUri()!;
                }
            }
        }

        internal RequestStreamHelper CreateRequestStreamHelper()
        {
            return factory.Create<RequestStreamHelper>();
        }

        public IHttpRequestService CreateRequest(Uri uri, string relativeUrl)
        {
            // Joins the base and relative URL through SharedSettingsData before building the
            // request.
            return CreateRequest(SharedSettingsData.GetUri(uri, relativeUrl));
        }

        public IHttpRequestService CreateRequest(Uri url)
        {
            // Requests are built with the settings of the current RequestSettings, so an override
            // also changes how requests are created.
            return requestFactory.Create(url, RequestSettings.Settings);
        }

        /// <summary>
        /// Reads and parses the response, and stops with only a trace message when the parse is
        /// empty. Otherwise the worker field and the settings provider are updated from the
        /// response, and then a separately created policy worker (a local that hides the field)
        /// applies policies to the new current settings. Parse or update failures become an
        /// unexpected-response exception that carries the response; read errors propagate as
        /// thrown.
        /// </summary>
        internal async Task ReadSettingsAsync(IHttpRequestService request, ITraceFile traceFile)
        {
            if (request is null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            var reader = CreateHttpReader(traceFile);
            var data = await ReadResponseAsync(reader, request);

            var settings = SettingsProvider;
            factory.CreatePolicy(out IPolicyWorker worker);
            try
            {
                var parser = ContentEncoder.CreateParser(data);
                if (parser.IsEmpty)
                {
                    System.Diagnostics.Trace.TraceError($"Unable to download settings - empty settings downloaded; raw response is {parser}");
                    return;
                }
                this.worker.UpdateFromResponse(parser);
                settings.UpdateFromServerResponse(ContentEncoder, data, request.RequestUri);
                var set = settings.CurrentSettings;

                // The policy worker needs the new settings before the policies are applied to
                // them.
                worker.Settings = set.Settings;
                worker.UpdateSettingsFromPolicies(set);
            }
            catch (Exception ex)
            {
                throw exceptionFactory.CreateUnexpectedResponseException(data, ex);
            }
        }
    }
}
