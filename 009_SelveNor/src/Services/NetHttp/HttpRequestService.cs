/*
 * Wraps one HttpRequestMessage behind IHttpRequestService and sends it through an HttpClient. The
 * client is built from a handler that a message handler factory picks by credential mode and
 * platform. Callers set headers, method, content type and length, call PrepareRequest to choose
 * the default timeout and keep-alive, and then attach a body once. WithRequestStream streams the
 * body while it is sent; WithRequestWriter buffers it as a string. GetResponseContentAsync reads
 * the whole response as text and leaves status checks to the caller. WithResponseStreamAsync
 * streams the body to a callback after checking the status. Each send creates a timeout-bound
 * CancellationTokenSource and stores it, so Abort can cancel the current send.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using SelveNor.HttpHelpers;
using SelveNor.Settings;

namespace SelveNor.Services.NetHttp
{
    internal class HttpRequestService : IHttpRequestService
    {
        private readonly HttpRequestMessage request;

        public void Dispose()
        {
            this.Dispose(true);
        }

        protected virtual void Dispose(bool isDisposing)
        {
            if (isDisposing)
            {
                this.request.Dispose();
            }
        }

        /// <summary>
        /// A null version means HTTP/2.0. The version is only applied if HttpRequestFactory accepts
        /// it for this URI; otherwise the message keeps its own version and the mismatch is traced.
        /// </summary>
        public HttpRequestService(HttpRequestMessage request, Version protocolVersion)
        {
            this.request = request;

            var version = protocolVersion ?? new Version(2, 0);

            if (HttpRequestFactory.HttpVersionIsValid(request.RequestUri, version))
            {
                request.Version = version;
            }
            else
            {
                Utils.TraceError(FormattableString.Invariant($"Attempting to use invalid HTTP/{version} with {request.RequestUri}, ignoring; using default HTTP/{request.Version}."));
            }
        }

        public bool UseWindowsLoginCredentials { get; set; }

        /// <summary>
        /// Removing first makes a set replace any earlier value instead of adding a second one.
        /// </summary>
        private void SetRequestHeader(string name, string value)
        {
            request.Headers.Remove(name);
            request.Headers.Add(name, value);
        }

        public string Accept
        {
            get => this.request.Headers.Accept.ToString();
            set => this.SetRequestHeader(nameof(Accept), value);
        }

        public string Authorization
        {
            get => this.request.Headers.Authorization.ToString();
            set => this.SetRequestHeader(nameof(Authorization), value);
        }

        public Uri RequestUri => this.request.RequestUri;

        /// <summary>
        /// Stored only; it reaches the request when content is created, so it must be set before
        /// WithRequestStream or WithRequestWriter.
        /// </summary>
        public string ContentType { get; set; }

        /// <summary>
        /// Is 0 when there is no content or the content has no known length.
        /// </summary>
        public long ContentLength => this.request.Content?.Headers?.ContentLength ?? 0;

        public string Method
        {
            get => this.request.Method.Method;
            set => this.request.Method = new HttpMethod(value);
        }

        /// <summary>
        /// Lists request headers first, then content headers. Multiple values of one header are
        /// joined with ", ". The list is built lazily each time it is enumerated.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> Headers
        {
            get
            {
                foreach (var header in this.request.Headers)
                {
                    yield return new KeyValuePair<string, string>(header.Key, string.Join(", ", header.Value));
                }

                if (this.request.Content != null)
                {
                    foreach (var header in this.request.Content.Headers)
                    {
                        yield return new KeyValuePair<string, string>(header.Key, string.Join(", ", header.Value));
                    }
                }
            }
        }

        /// <summary>
        /// Holds the token source of the latest send so Abort can reach it. It stays null until the
        /// first send.
        /// </summary>
        private CancellationTokenSource currentTokenSource = null;

        /// <summary>
        /// Before any send this does nothing.
        /// </summary>
        public void Abort()
        {
            try
            {
                currentTokenSource?.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // The send has already finished; there is nothing to cancel.
            }
        }

        /// <summary>
        /// Response data is only present on a RequestException built by CreateResponseException;
        /// any other exception gives null.
        /// </summary>
        public HttpResponseData? GetErrorResponse(Exception ex)
        {
            return (ex as RequestException)?.ResponseData;
        }

        /// <summary>
        /// Uses SendAsync's default completion option, so the body is buffered before SendAsync
        /// completes and the timeout token covers the download too. A non-success status does not
        /// throw here; the message is kept so CreateResponseException can check it later.
        /// </summary>
        private async Task<DataWithMessage> GetResponseAsync()
        {
            using (var ct = new CancellationTokenSource(this.Timeout))
            {
                currentTokenSource = ct;

                var response = await this.HttpClient.SendAsync(request, ct.Token);

                var data = new HttpResponseData
                {
                    Response = await response.Content.ReadAsStringAsync(),
                    ContentType = response.Content.Headers.ContentType?.MediaType,
                    StatusCode = (int) response.StatusCode,
                    StatusDescription = response.ReasonPhrase,
                };

                return new DataWithMessage() {Data = data, Message = response};
            }
        }

        private static Exception Unwrap(HttpRequestException ex)
        {
            return ex.InnerException ?? ex;
        }

        /// <summary>
        /// Only HttpRequestException is replaced by its inner exception. Other failures, such as
        /// the cancellation raised by a timeout or Abort, pass through unchanged.
        /// </summary>
        public async Task<IHttpResponseDataWithError> GetResponseContentAsync()
        {
            try
            {
                return await GetResponseAsync();
            }
            catch (HttpRequestException ex)
            {
                throw Unwrap(ex);
            }
        }

        public ISharedSettingsValueProvider SharedSettings { get; set; }

        private TimeSpan? timeout;

        /// <summary>
        /// An explicit value wins. Otherwise the default follows the type given to PrepareRequest:
        /// email uploads and downloads 24 h, quick polls 10 s, polls 30 s, anything else 60 s.
        /// </summary>
        public TimeSpan Timeout
        {
            get
            {
                if (timeout != null)
                {
                    return timeout.Value;
                }

                switch (this._requestType)
                {
                    case RequestType.EmailUpload:
                    case RequestType.Download:
                        return TimeSpan.FromHours(24);
                    case RequestType.QuickPoll:
                        return TimeSpan.FromSeconds(10);
                    case RequestType.Poll:
                        return TimeSpan.FromSeconds(30);
                    default:
                        return TimeSpan.FromSeconds(60);
                }
            }
            set
            {
                // TimeSpan.MinValue clears the explicit value, so the per-type default applies
                // again.
                if (value == TimeSpan.MinValue)
                {
                    this.timeout = null;
                }
                else
                {
                    this.timeout = value;
                }
            }
        }

        private RequestType _requestType;

        /// <summary>
        /// The keep-alive policy has three states. True sends ConnectionClose false, false sends
        /// ConnectionClose true, and a missing policy leaves the header as it is.
        /// </summary>
        public void PrepareRequest(RequestType requestType)
        {
            this._requestType = requestType;

            var useKeepAlive = SettingsHelper.GetBoolPolicySetting(SharedSettings, "UploadRequestKeepAlive");
            if (useKeepAlive != null)
            {
                request.Headers.ConnectionClose = !useKeepAlive.Value;
            }
        }

        /// <summary>
        /// PushStreamContent runs the callback only when the content is serialized during the send.
        /// Disposing the stream after the callback marks the end of the body.
        /// </summary>
        private void CreateContent(Action<Stream> action)
        {
            var content = new PushStreamContent((s, h, t) =>
            {
                using (s) { action(s); }
            });

            try
            {
                // Content is attached only after its headers are set. If that step fails, the
                // request keeps no content and the new content is disposed.
                SetRequestContent(content);
                request.Content = content;
            }
            catch
            {
                content.Dispose();
                throw;
            }
        }

        /// <summary>
        /// A request takes only one body; a second call throws. ContentType must parse as a media
        /// type, and a length stored by SetContentLength is copied onto the new content.
        /// </summary>
        private void SetRequestContent(HttpContent content)
        {
            if (request.Content != null)
            {
                throw new InvalidOperationException("content already created");
            }

            if (ContentType != null)
            {
                content.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse(ContentType);
            }

            if (contentLength != null)
            {
                content.Headers.ContentLength = contentLength.Value;
            }
        }

        private long? contentLength;

        /// <summary>
        /// Unlike ContentType, the length may be set before or after the body is created: it is
        /// stored for later content and also applied to existing content.
        /// </summary>
        public void SetContentLength(long length)
        {
            contentLength = length;

            if (request.Content != null)
            {
                request.Content.Headers.ContentLength = length;
            }
        }

        public void WithRequestStream(Action<Stream> action)
        {
            CreateContent(action);
        }

        /// <summary>
        /// The whole body is written to memory before it is attached, and a null callback gives an
        /// empty body. StringContent brings its own text/plain content type, which is replaced only
        /// when ContentType is set.
        /// </summary>
        public void WithRequestWriter(Action<TextWriter> writeRequest)
        {
            using (var textWriter = new StringWriter(CultureInfo.InvariantCulture))
            {
                if (writeRequest != null)
                {
                    writeRequest(textWriter);
                }

                var content = new StringContent(textWriter.GetStringBuilder().ToString());

                try
                {
                    SetRequestContent(content);
                    request.Content = content;
                }
                catch
                {
                    content.Dispose();
                    throw;
                }
            }
        }

        /// <summary>
        /// ResponseHeadersRead lets the body be streamed instead of buffered. A non-success status
        /// throws HttpRequestException here before the callback runs, and it is not unwrapped.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public async Task WithResponseStreamAsync(Func<Stream, Task> action)
        {
            using (var ct = new CancellationTokenSource(this.Timeout))
            {
                currentTokenSource = ct;

                using (var response = await this.HttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct.Token))
                {
                    response.EnsureSuccessStatusCode();

                    using (var responseStream = await response.Content.ReadAsStreamAsync())
                    {
                        await action(responseStream);
                    }
                }
            }
        }

        [Serializable]
        private class RequestException : Exception
        {
            private RequestException(string message, Exception parent) : base(message, parent)
            {
            }

            internal HttpResponseData ResponseData { get; set; }

            /// <summary>
            /// Walks the inner-exception chain for WinHTTP request errors and wraps the first one
            /// that matches a known code with a readable message. If nothing matches, it wraps the
            /// outer exception with its own message.
            /// </summary>
            private static RequestException UnwrapRequestException(Exception ex)
            {
                for (var current = ex; current != null; current = current.InnerException)
                {
                    if (current.Message.Contains("WINHTTP_CALLBACK_STATUS_REQUEST_ERROR"))
                    {
                        string message = null;

                        if (current.Message.Contains("12175"))
                        {
                            message = "SSL/TLS handshake failed. Check the server's certificate.";
                        }
                        else if (current.Message.Contains("12044"))
                        {
                            message = "Client certificate's private key is inaccessible.";
                        }

                        if (!string.IsNullOrWhiteSpace(message))
                        {
                            return new RequestException(message, current);
                        }
                    }
                }

                return new RequestException(ex.Message, ex);
            }

            /// <summary>
            /// Attaches the response data so GetErrorResponse can return it to the caller later.
            /// </summary>
            public static RequestException Create(Exception parent, HttpResponseData data)
            {
                var ex = UnwrapRequestException(parent);
                ex.ResponseData = data;
                return ex;
            }
        }

        private struct DataWithMessage : IHttpResponseDataWithError
        {
            public HttpResponseData Data { get; set; }
            public HttpResponseMessage Message { get; set; }

            /// <summary>
            /// Returns null for a success status. Otherwise it returns, without throwing, a
            /// RequestException built from the unwrapped error and this response's data.
            /// </summary>
            public Exception CreateResponseException()
            {
                try
                {
                    this.Message.EnsureSuccessStatusCode();
                    return null;
                }
                catch (HttpRequestException ex)
                {
                    return RequestException.Create(Unwrap(ex), this.Data);
                }
            }
        }

        /// <summary>
        /// Keeps two handlers, one using Windows login credentials and one without. Each is created
        /// on first use and reused for every later request of that kind.
        /// </summary>
        internal class HttpClientHandlerFactory : IHttpMessageHandlerFactory
        {
            [DependencyInjection]
            public ISettingsProvider SettingsProvider { get; set; }
            [DependencyInjection]
            public IProxyFactory ProxyFactory { get; set; }

            internal SharedSettings SharedSettings => this.SettingsProvider.CurrentSettings;

            public HttpMessageHandler PickMessageHandler(HttpRequestService request)
            {
                HttpMessageHandler eMessageHandler;

                if (request.UseWindowsLoginCredentials)
                {
                    eMessageHandler = withWindowsLogin = withWindowsLogin ?? CreateMessageHandler(true);
                }
                else
                {
                    eMessageHandler = noWindowsLogin = noWindowsLogin ?? CreateMessageHandler(false);
                }

                return eMessageHandler;
            }

            private HttpMessageHandler withWindowsLogin;
            private HttpMessageHandler noWindowsLogin;

            /// <summary>
            /// Settings are read only when the handler is created, so later policy changes do not
            /// reach a handler that is already cached. A handler that fails during setup is
            /// disposed before the exception is passed on.
            /// </summary>
            private HttpMessageHandler CreateMessageHandler(bool useWindowsLoginCredentials)
            {
                var ms = new HttpClientHandler();

                try
                {
                    ms.AllowAutoRedirect = AllowRedirectPolicy;
                    ms.UseDefaultCredentials = useWindowsLoginCredentials;
                    ms.SslProtocols = ServicePointManagerSecurityProtocol;

                    if (Utils.EnvironmentInfo.AllowInsecureHttps)
                    {
                        ms.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
                    }

                    if (ms.SupportsProxy)
                    {
                        var proxy = PickProxyForSettings();
                        if (proxy.ProxySet)
                        {
                            ms.Proxy = proxy.ProxyObject;
                            // A proxy that is set but has no object turns proxying off instead of
                            // using the system default.
                            ms.UseProxy = proxy.ProxyObject != null;
                        }
                    }

                    return ms;
                }
                catch
                {
                    ms.Dispose();
                    throw;
                }
            }

            /// <summary>
            /// Only an explicit true enables redirects; a missing or false policy disables them.
            /// </summary>
            internal bool AllowRedirectPolicy => SettingsHelper.GetBoolPolicySetting(SharedSettings, "HttpAllowAutoRedirect") == true;

            /// <summary>
            /// Stays ProxyValue.Empty unless a ProxyFactory exists and a non-blank config path is
            /// set. The call goes through Utils.ExecuteAndLogError, and pValue changes only when
            /// PickProxy returns a value.
            /// </summary>
            public ProxyValue PickProxyForSettings()
            {
                ProxyValue pValue = ProxyValue.Empty;
                var proxyConfigFilePath = SettingsHelper.GetStringPolicySetting(SharedSettings, "ProxyConfigFilePath");

                if (ProxyFactory != null && !string.IsNullOrWhiteSpace(proxyConfigFilePath))
                {
                    Utils.ExecuteAndLogError(() => pValue = ProxyFactory.PickProxy(proxyConfigFilePath));
                }

                return pValue;
            }
        }

        /// <summary>
        /// On Windows, requests without Windows login credentials share one Http2WindowsHandler.
        /// Requests with those credentials, and all requests on other systems, go to the base
        /// factory's handlers.
        /// </summary>
        [SupportedOSPlatform("windows")]
        internal class Http2WindowsHandlerFactory : IHttpMessageHandlerFactory
        {
            private readonly HttpClientHandlerFactory _baseFactory;
            private static readonly TimeSpan maxTimeout = TimeSpan.FromHours(24);
            private HttpMessageHandler handler;

            public Http2WindowsHandlerFactory(HttpClientHandlerFactory baseFactory)
            {
                _baseFactory = baseFactory;
            }

            public HttpMessageHandler PickMessageHandler(HttpRequestService request)
            {
                if (request.UseWindowsLoginCredentials || !RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    return _baseFactory.PickMessageHandler(request);
                }

                if (handler != null)
                    return handler;

                // Like the base factory, the handler is built once and kept.
                var ms = new Http2WindowsHandler();

                try
                {
                    ms.AutomaticRedirection = _baseFactory.AllowRedirectPolicy;
                    // Handler timeouts are 24 hours, the longest default in Timeout.
                    ms.SendTimeout = maxTimeout;
                    ms.ReceiveDataTimeout = maxTimeout;
                    ms.ReceiveHeadersTimeout = maxTimeout;
                    ms.SslProtocols = HttpRequestService.ServicePointManagerSecurityProtocol;

                    if (Utils.EnvironmentInfo.AllowInsecureHttps)
                    {
                        ms.ServerCertificateValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
                    }

                    // The redirect limit is changed only when the policy gives a value; otherwise
                    // the handler keeps its own.
                    int? maxRedirectionsValue = SettingsHelper.GetIntPolicySetting(_baseFactory.SharedSettings, "MaxAutomaticRedirections");
                    if (maxRedirectionsValue != null)
                    {
                        ms.MaxAutomaticRedirections = maxRedirectionsValue.Value;
                    }

                    var proxy = _baseFactory.PickProxyForSettings();
                    // Unlike the base factory, UseProxy is not set here; only the proxy object is
                    // assigned.
                    if ( proxy.ProxySet )
                    {
                        ms.Proxy = proxy.ProxyObject;
                    }

                    return handler = ms;
                }
                catch
                {
                    ms.Dispose();
                    throw;
                }
            }
        }

        internal interface IHttpMessageHandlerFactory
        {
            HttpMessageHandler PickMessageHandler(HttpRequestService request);
        }

        /// <summary>
        /// Converts the process-wide ServicePointManager protocol flags to SslProtocols by value. A
        /// value of 0 becomes SslProtocols.None, which leaves the protocol choice to the operating
        /// system.
        /// </summary>
        private static SslProtocols ServicePointManagerSecurityProtocol
        {
            get
            {
                if (ServicePointManager.SecurityProtocol == 0)
                {
                    return SslProtocols.None;
                }
                else
                {
                    return (SslProtocols)ServicePointManager.SecurityProtocol;
                }
            }
        }

        [DependencyInjection]
        internal IHttpMessageHandlerFactory MessageHandlerFactory { get; set; }

        [DependencyInjection]
        internal IHttpClientFactory HttpClientFactory { get; set; }

        /// <summary>
        /// Each access asks the factory for a handler again and gets a client for it. Both send
        /// methods read this property once per send.
        /// </summary>
        private HttpClient HttpClient
        {
            get
            {
                HttpMessageHandler handler = MessageHandlerFactory.PickMessageHandler(this);
                return this.HttpClientFactory.Get(handler);
            }
        }
    }
}
