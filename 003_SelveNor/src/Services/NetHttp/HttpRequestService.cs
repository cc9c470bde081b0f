/*
 * Wraps one HttpRequestMessage and sends it through an HttpClient whose handler comes from a
 * pluggable factory, exposing headers, content, timeout and cancellation. A caller sets properties
 * and at most one content, calls PrepareRequest to fix the request type and keep-alive, and then
 * either buffers the whole body with GetResponseContentAsync or streams it with
 * WithResponseStreamAsync. Each send builds a new HttpClient but does not dispose the handler,
 * which the factories cache and reuse. On the buffered path, error status codes do not throw; the
 * caller asks the returned result for an exception that carries the response data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;

using SelveNor.HttpHelpers;
using SelveNor.Settings;

namespace SelveNor.Services.NetHttp
{
    class HttpRequestService : IHttpRequestService
    {
        private readonly HttpRequestMessage request;
        private CancellationTokenSource currentTokenSource;
        private RequestType requestType;
        private TimeSpan? timeout = null;
        private long? contentLength = null;

        /// <summary>
        /// A null version means HTTP/2. A version that HttpVersionIsValid rejects for the scheme is
        /// logged, and the message keeps the Version it already had.
        /// </summary>
        public HttpRequestService(HttpRequestMessage request, Version protocolVersion)
        {
            this.request = request;
            var version = protocolVersion ?? HttpVersion.Version20;
            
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
        /// Removing first makes the setters replace any existing value instead of appending a
        /// second one. Headers.Add validates the value and can throw for a malformed header.
        /// </summary>
        private void SetRequestHeader(string name, string value)
        {
            request.Headers.Remove(name);
            request.Headers.Add(name, value);
        }

        public string Accept
        {
            get => request.Headers.Accept.ToString();
            set => SetRequestHeader("Accept", value);
        }

        public string Authorization
        {
            get => request.Headers.Authorization.ToString();
            set => SetRequestHeader("Authorization", value);
        }

        public Uri RequestUri => request.RequestUri;

        /// <summary>
        /// Only stored here. It is applied when content is attached in SetRequestContent, so set it
        /// before WithRequestStream or WithRequestWriter.
        /// </summary>
        public string ContentType { get; set; }

        /// <summary>
        /// Reports 0 when there is no content or its length is unknown.
        /// </summary>
        public long ContentLength => request.Content?.Headers?.ContentLength ?? 0;

        public string Method
        {
            get => request.Method.Method;
            set => request.Method = new HttpMethod(value);
        }

        /// <summary>
        /// Values of a multi-valued header are joined with ", ". Request headers come first, then
        /// content headers if content exists.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> Headers
        {
            get
            {
                foreach (var p in request.Headers)
                    yield return new KeyValuePair<string, string>(p.Key, string.Join(", ", p.Value));

                if (request.Content != null)
                {
                    foreach (var p in request.Content.Headers)
                        yield return new KeyValuePair<string, string>(p.Key, string.Join(", ", p.Value));
                }
            }
        }

        /// <summary>
        /// Reaches only a buffered send in progress through currentTokenSource; with nothing in
        /// flight it does nothing. WithResponseStreamAsync registers no token source, so it cannot
        /// be aborted this way.
        /// </summary>
        public void Abort()
        {
            currentTokenSource?.Cancel();
        }

        /// <summary>
        /// Yields response data only for exceptions built by
        /// DataWithMessage.CreateResponseException; any other exception gives null.
        /// </summary>
        public HttpResponseData? GetErrorResponse(Exception ex)
        {
            return (ex as RequestException)?.ResponseData;
        }

        /// <summary>
        /// The token source is published for Abort and cleared in finally so a finished request
        /// cannot be cancelled. The body is read to a string whatever the status, and the response
        /// message is returned alongside the data for the later status check.
        /// </summary>
        private async Task<DataWithMessage> GetResponseAsync()
        {
            using (var client = CreateHttpClient())
            using (var ct = new CancellationTokenSource())
            {
                currentTokenSource = ct;

                try
                {
                    var response = await client.SendAsync(request, ct.Token);
                    var dataString = await response.Content.ReadAsStringAsync();

                    var data = new HttpResponseData
                    {
                        Response = dataString,
                        ContentType = response.Content.Headers.ContentType?.MediaType,
                        StatusCode = (int)response.StatusCode,
                        StatusDescription = response.ReasonPhrase
                    };

                    return new DataWithMessage
                    {
                        Data = data,
                        Message = response
                    };
                }
                finally
                {
                    currentTokenSource = null;
                }
            }
        }

        /// <summary>
        /// The false argument leaves the handler alive after the client is disposed, because the
        /// factories cache it. If assigning Timeout throws, for example for a non-positive value,
        /// the client is disposed before rethrowing.
        /// </summary>
        private HttpClient CreateHttpClient()
        {
            var client = new HttpClient(MessageHandlerFactory.PickMessageHandler(this), false);

            try
            {
                client.Timeout = Timeout;
                return client;
            }
            catch
            {
                client.Dispose();
                throw;
            }
        }

        /// <summary>
        /// HttpClient reports transport failures as HttpRequestException wrapping the real cause.
        /// Surfacing the inner exception hands callers the socket or TLS error directly.
        /// </summary>
        private static Exception Unwrap(HttpRequestException ex)
        {
            return ex.InnerException ?? ex;
        }

        /// <summary>
        /// Only transport failures throw here. HTTP error statuses come back inside the result.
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

        /// <summary>
        /// An explicit value wins. Otherwise the value follows the type set by PrepareRequest:
        /// Download and Upload get 24 hours, JaldeTroBasicInfo gets 10 s, GetSendHashBasedOnMeta
        /// gets 30 s, and anything else gets 60 s.
        /// </summary>
        public TimeSpan Timeout
        {
            get
            {
                if (timeout.HasValue)
                    return timeout.Value;

                switch (requestType)
                {
                    case RequestType.Download:
                    case RequestType.Upload:
                        return TimeSpan.FromHours(24);
                    case RequestType.JaldeTroBasicInfo:
                        return TimeSpan.FromSeconds(10);

                    case RequestType.GetSendHashBasedOnMeta:
                        return TimeSpan.FromSeconds(30);

                    default:
                        return TimeSpan.FromSeconds(60);
                }
            }
            set
            {
                // TimeSpan.MinValue works as a reset back to the type-based default.
                if (value == TimeSpan.MinValue)
                {
                    timeout = null;
                    return;
                }

                timeout = value;
            }
        }

        /// <summary>
        /// Carries the response data alongside a readable message. The private constructor means
        /// instances come only from Create.
        /// </summary>
        private class RequestException : Exception
        {
            internal HttpResponseData ResponseData { get; set; }

            private RequestException(string message, Exception parent)
                : base(message, parent) { }

            /// <summary>
            /// Walks the inner-exception chain for a WinHTTP request-error message. The first one
            /// containing either listed code gets the matching replacement text, with that
            /// exception kept as the cause. If none matches, the outer exception's message is
            /// copied.
            /// </summary>
            private static RequestException UnwrapRequestException(Exception ex)
            {
                for (var we = ex; we != null; we = we.InnerException)
                {
                    if (we.Message.Contains("WINHTTP_CALLBACK_STATUS_REQUEST_ERROR"))
                    {
                        string? message = null;

                        if (we.Message.Contains("12175"))
                        {
                            message = "SSL/TLS handshake failed. Check the server's certificate.";
                        }
                        else if (we.Message.Contains("12044"))
                        {
                            message = "Client certificate's private key is inaccessible.";
                        }

                        if (!string.IsNullOrWhiteSpace(message))
                        {
                            return new RequestException(message, we);
                        }
                    }
                }

                return new RequestException(ex.Message, ex);
            }

            public static RequestException Create(Exception parent, HttpResponseData data)
            {
                var ex = UnwrapRequestException(parent);
                ex.ResponseData = data;
                return ex;
            }
        }

        /// <summary>
        /// Chooses the handler for a request. The caller builds its HttpClient without disposing
        /// the handler, so the implementation keeps ownership.
        /// </summary>
        internal interface IHttpMessageHandlerFactory
        {
            HttpMessageHandler PickMessageHandler(HttpRequestService request);
        }

        /// <summary>
        /// CreateResponseException returns null for a success status. Otherwise it returns a
        /// RequestException that carries Data.
        /// </summary>
        private struct DataWithMessage : IHttpResponseDataWithError
        {
            public HttpResponseData Data { get; set; }

            public HttpResponseMessage Message { get; set; }

            public Exception CreateResponseException()
            {
                try
                {
                    Message.EnsureSuccessStatusCode();
                    return null;
                }
                catch (HttpRequestException ex)
                {
                    return RequestException.Create(Unwrap(ex), Data);
                }
            }
        }

        /// <summary>
        /// Caches at most two handlers, one per credential mode, each built on first use. Settings
        /// and the proxy are read only at build time, so later setting changes do not reach
        /// handlers already cached.
        /// </summary>
        internal class HttpClientHandlerFactory : IHttpMessageHandlerFactory
        {
            private HttpMessageHandler withWindowsLogin;
            private HttpMessageHandler noWindowsLogin;

            [DependencyInjection]
            public ISettingsProvider SettingsProvider { get; set; }

            [DependencyInjection]
            public IProxyFactory ProxyFactory { get; set; }

            internal SharedSettings SharedSettings => SettingsProvider.CurrentSettings;

            public HttpMessageHandler PickMessageHandler(HttpRequestService request)
            {

                if (request.UseWindowsLoginCredentials)
                {
                    // ??= builds the handler once and then hands the same instance to every later
                    // request in this mode.
                    return withWindowsLogin ??= CreateMessageHandler(true);
                }
                else
                {
                    return noWindowsLogin ??= CreateMessageHandler(false);
                }
            }

            private HttpMessageHandler CreateMessageHandler(bool useWindowsLoginCredentials)
            {
                // Redirects follow the policy and stay off when it is unset. TLS protocols mirror
                // ServicePointManager.SecurityProtocol.
                var result = new HttpClientHandler
                {
                    AllowAutoRedirect = AllowRedirectPolicy,
                    UseDefaultCredentials = useWindowsLoginCredentials,
                    SslProtocols = ServicePointManagerSecurityProtocol
                };

                if (Utils.EnvironmentInfo.AllowInsecureHttps)
                {
                    result.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
                }

                // A proxy is applied only when the picked value reports it was set. A set value
                // with a null ProxyObject turns proxy use off.
                if (result.SupportsProxy)
                {
                    var proxy = PickProxyForSettings();

                    if (proxy.ProxySet)
                    {
                        result.Proxy = proxy.ProxyObject;
                        result.UseProxy = proxy.ProxyObject != null;
                    }
                }

                return result;
            }

            internal bool AllowRedirectPolicy => SettingsHelper.GetBoolPolicySetting(SharedSettings, "HttpAllowAutoRedirect") ?? false;

            /// <summary>
            /// Returns ProxyValue.Empty unless a factory exists, a config path is set, and
            /// PickProxy assigns a value inside the ExecuteAndLogError call.
            /// </summary>
            public ProxyValue PickProxyForSettings()
            {
                var proxyConfigFilePath = SettingsHelper.GetStringPolicySetting(SharedSettings, "ProxyConfigFilePath");

                var pValue = ProxyValue.Empty;

                if (ProxyFactory != null && !string.IsNullOrWhiteSpace(proxyConfigFilePath))
                {
                    Utils.ExecuteAndLogError(() =>
                    {
                        pValue = ProxyFactory.PickProxy(proxyConfigFilePath);
                    });
                }

                return pValue;
            }
        }

        /// <summary>
        /// On Windows, requests without Windows login credentials share one cached
        /// Http2WindowsHandler. Other requests, and any other OS, are delegated to the base
        /// factory, whose redirect policy, settings and proxy choice are reused here.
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
                if (request.UseWindowsLoginCredentials || 
                    !RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    return _baseFactory.PickMessageHandler(request);
                }

                if (handler != null)
                    return handler;

                // Like the base factory, this caches the handler it builds, and its fixed
                // 24-hour timeouts leave the HttpClient timeout in control.
                var result = new Http2WindowsHandler
                {
                    AutomaticRedirection = _baseFactory.AllowRedirectPolicy,
                    SendTimeout = maxTimeout,
                    ReceiveDataTimeout = maxTimeout,
                    ReceiveHeadersTimeout = maxTimeout,
                    SslProtocols = ServicePointManagerSecurityProtocol
                };

                if (Utils.EnvironmentInfo.AllowInsecureHttps)
                {
                    result.ServerCertificateValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
                }

                {
                    // The handler's default redirect limit is replaced only when the policy has a
                    // value.
                    var maxRedirections = SettingsHelper.GetIntPolicySetting(_baseFactory.SharedSettings, "MaxAutomaticRedirections");

                    if (maxRedirections.HasValue)
                    {
                        result.MaxAutomaticRedirections = maxRedirections.Value;
                    }
                }

                // Unlike the base factory, UseProxy is not touched. A set value is assigned as it
                // is, even when ProxyObject is null.
                var proxy = _baseFactory.PickProxyForSettings();
                if (proxy.ProxySet)
                {
                    result.Proxy = proxy.ProxyObject;
                }

                return handler = result;
            }
        }

        /// <summary>
        /// Must run after SharedSettings is assigned. The stored type drives Timeout. A keep-alive
        /// policy of false adds "Connection: close", true clears it, and unset leaves the header
        /// untouched.
        /// </summary>
        public void PrepareRequest(RequestType requestType)
        {
            this.requestType = requestType;

            var keepAlive = SettingsHelper.GetBoolPolicySetting(SharedSettings, "UploadRequestKeepAlive");

            if (keepAlive.HasValue)
            {
                request.Headers.ConnectionClose = !keepAlive.Value;
            }
        }

        /// <summary>
        /// PushStreamContent calls back when the content is serialized during the send, so the
        /// action runs later and not now. Disposing the stream afterwards marks the end of the
        /// body.
        /// </summary>
        private void CreateContent(Action<Stream> action)
        {
            SetRequestContent(new PushStreamContent(
                (s, h, t) =>
                {
                    using (s)
                        action(s);
                }));
        }

        /// <summary>
        /// A request holds one content only; a second attempt throws. ContentType goes through
        /// MediaTypeHeaderValue.Parse, which throws on an invalid media type. A length set earlier
        /// through SetContentLength is copied over.
        /// </summary>
        private void SetRequestContent(HttpContent content)
        {
            if (request.Content != null)
                throw new InvalidOperationException("content already created");

            if (ContentType != null)
                content.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse(ContentType);

            if (contentLength.HasValue)
                content.Headers.ContentLength = contentLength.Value;

            request.Content = content;
        }

        /// <summary>
        /// Works in either order: the length is stored for content attached later, and also applied
        /// to content that already exists.
        /// </summary>
        public void SetContentLength(long length)
        {
            contentLength = length;

            if (request.Content != null)
                request.Content.Headers.ContentLength = length;
        }

        public void WithRequestStream(Action<Stream> action)
        {
            CreateContent(action);
        }

        /// <summary>
        /// Unlike WithRequestStream, the writer runs at once and the whole body is buffered as one
        /// string. StringContent sets its own text/plain type unless ContentType replaces it.
        /// </summary>
        public void WithRequestWriter(Action<TextWriter> writeRequest)
        {
            using (var sw = new StringWriter())
            {
                writeRequest(sw);
                SetRequestContent(new StringContent(sw.GetStringBuilder().ToString()));
            }
        }

        /// <summary>
        /// Returns as soon as headers arrive and throws HttpRequestException, not unwrapped, on an
        /// error status. The stream is usable only inside the action, since the response and the
        /// client are disposed afterwards.
        /// </summary>
        public async Task WithResponseStreamAsync(Func<Stream, Task> action)
        {
            using (var client = CreateHttpClient())
            {
                using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);

                response.EnsureSuccessStatusCode();

                var responseStream = await response.Content.ReadAsStreamAsync();

                await action(responseStream);
            }
        }

        /// <summary>
        /// The SecurityProtocolType flags are cast to SslProtocols. Zero maps to SslProtocols.None,
        /// which leaves the choice to the operating system.
        /// </summary>
        private static SslProtocols ServicePointManagerSecurityProtocol =>
            ServicePointManager.SecurityProtocol != 0 ? (SslProtocols)ServicePointManager.SecurityProtocol : SslProtocols.None;

        /// <summary>
        /// Must be set before any send, because CreateHttpClient calls it without a null check.
        /// </summary>
        [DependencyInjection]
        internal IHttpMessageHandlerFactory MessageHandlerFactory { get; set; }
    }
}
