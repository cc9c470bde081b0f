/*
 * Configures and runs one HttpWebRequest held in WebRequest, which callers must set before any
 * other call. PrepareRequest first applies base settings and then adjustments for the request
 * type, read from shared policy settings with fixed defaults when a setting is absent.
 * SetContentLength and the With methods then write the body and read the response, disposing each
 * stream or response once the callback returns. WithResponse instead works on a request passed in
 * by the caller.
 */
using System;
using System.IO;
using System.Net;
using SelveNor.HttpHelpers;
using SelveNor.Settings;

namespace SelveNor.Services
{
    internal class HttpRequestService : IHttpRequestService
    {
        private HttpWebRequest webRequest;
        public HttpWebRequest WebRequest { get => webRequest; set => webRequest = value; }
        [DependencyInjection]
        public ISharedSettingsValueProvider SharedSettings { get; set; }
        [DependencyInjection]
        public IProxyFactory ProxyFactory { get; set; }
        /// <summary>
        /// A null result means the policy is not set, and callers turn that into their own default
        /// through ??.
        /// </summary>
        private bool? GetBoolPolicySetting(string name)
        {
            return SettingsHelper.GetBoolPolicySetting(this.SharedSettings, name);
        }

        public void PrepareRequest(RequestType requestType)
        {
            // The base settings always run first, so each branch below only overrides part of
            // them.
            this.PrepareNormalRequest();
            if (requestType == RequestType.UploadAttachments)
            {
                this.PrepareUploadAttachmentsRequest();
                return;
            }
            if (requestType == RequestType.ShortTimeout)
            {
                // Timeouts are in milliseconds, so this is 10 seconds and LongTimeout is 30
                // seconds; other types keep the default timeout.
                this.webRequest.Timeout = 10000;
                return;
            }
            if (requestType == RequestType.LongTimeout)
            {
                this.webRequest.Timeout = 30000;
            }
        }

        private void PrepareNormalRequest()
        {
            HttpWebRequest httpWebRequest = this.webRequest;
            httpWebRequest.ProtocolVersion = new Version(1, 0);

            // Redirects stay off unless the policy is explicitly true.
            httpWebRequest.AllowAutoRedirect = this.GetBoolPolicySetting("HttpAllowAutoRedirect") ?? false;
            httpWebRequest.KeepAlive = false;
            // An empty Expect value keeps the request from sending an Expect: 100-continue header.
            httpWebRequest.Expect = "";

            if (this.ProxyFactory != null)
            {
                string stringPolicySetting = SelveNor.Settings.SettingsHelper.GetStringPolicySetting(this.SharedSettings, "ProxyConfigFilePath");
                // A failure while picking the proxy is only traced, and the request proceeds with
                // its existing proxy.
                try
                {
                    if (!string.IsNullOrWhiteSpace(stringPolicySetting))
                    {
                        ProxyValue proxyValue = this.ProxyFactory.PickProxy(stringPolicySetting);
                        // The factory can return a value without a proxy, and then the request's
                        // proxy is left unchanged.
                        if (proxyValue.ProxySet)
                        {
                            httpWebRequest.Proxy = proxyValue.ProxyObject;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Utils.Trace(ex);
                }
            }
        }

        private void PrepareUploadAttachmentsRequest()
        {
            bool flag;
            // HTTP/1.0 is used unless the policy is explicitly false.
            if (this.GetBoolPolicySetting("UploadUseHttpVersion10") ?? true)
            {
                flag = true;
                this.webRequest.ProtocolVersion = HttpVersion.Version10;
            }
            else
            {
                this.webRequest.ProtocolVersion = HttpVersion.Version11;
                flag = false;
            }
            // Pipelining needs HTTP/1.1, so it is enabled only when the version policy is false
            // and the pipelining policy is true.
            this.webRequest.Pipelined = (!flag && (this.GetBoolPolicySetting("UploadRequestPipelined") ?? false));
            // Pipelining forces keep-alive. For example, with the version policy false and
            // pipelining true, KeepAlive is true even if UploadRequestKeepAlive is false.
            this.webRequest.KeepAlive = this.webRequest.Pipelined || (this.GetBoolPolicySetting("UploadRequestKeepAlive") ?? true);
            // With buffering off, the body goes straight to the network, so callers must give
            // SetContentLength a value or the policy must enable chunking.
            this.webRequest.AllowWriteStreamBuffering = false;
            this.webRequest.SendChunked = (this.GetBoolPolicySetting("UploadRequestChunked") ?? false);
            this.webRequest.ReadWriteTimeout = 300000000;
            // A value of -1 means no overall timeout for uploads.
            this.webRequest.Timeout = -1;
        }

        public void SetContentLength(long contentLength)
        {
            this.webRequest.ContentLength = contentLength;
        }

        public void WithResponseStream(Action<Stream> action)
        {
            if (action == null)
            {
                throw new ArgumentNullException("action");
            }
            using (WebResponse response = this.webRequest.GetResponse())
            {
                using (Stream responseStream = response.GetResponseStream())
                {
                    action(responseStream);
                }
            }
        }

        public void WithRequestWriter(Action<TextWriter> writeRequest)
        {
            if (writeRequest == null)
            {
                throw new ArgumentNullException("writeRequest");
            }
            // The body is written to memory first so that its length is known before the request
            // stream opens.
            MemoryStream memoryStream = new MemoryStream();
            using (StreamWrapper streamWrapper = new StreamWrapper(memoryStream))
            {
                using (StreamWriter streamWriter = streamWrapper.OpenWriter())
                {
                    writeRequest(streamWriter);
                    streamWriter.Flush();
                    // ContentLength has to be set before GetRequestStream, so it comes from the
                    // buffered length.
                    this.webRequest.ContentLength = memoryStream.Length;
                    using (Stream requestStream = this.webRequest.GetRequestStream())
                    {
                        // Writing left the position at the end, so it is rewound before the buffer
                        // is copied.
                        memoryStream.Position = 0L;
                        memoryStream.CopyTo(requestStream);
                        requestStream.Flush();
                    }
                }
            }
        }

        public void WithRequestStream(Action<Stream> action)
        {
            if (action == null)
            {
                throw new ArgumentNullException("action");
            }
            using (Stream requestStream = this.webRequest.GetRequestStream())
            {
                action(requestStream);
            }
        }

        public void WithResponse(WebRequest request, Action<WebResponse> responseCallback)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }
            if (responseCallback == null)
            {
                throw new ArgumentNullException("responseCallback");
            }
            // This uses the request argument, not the configured WebRequest.
            using (WebResponse response = request.GetResponse())
            {
                responseCallback(response);
            }
        }
    }
}
