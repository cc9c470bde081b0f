/*
 * Follows a redirect itself, so request headers can be kept when the target stays on the same
 * origin. CreateHttpClient puts this handler over an HttpClientHandler with automatic redirects
 * turned off, so 3xx responses reach SendAsync. On a redirect status, SendAsync copies the request
 * with CopyRequest and points the copy at the Location. If IsSameOrigin reports a different
 * origin, it strips the headers, then sends the copy through the inner handler. Every outcome,
 * including failures that ResponseOf turns into 503, is handed back through a
 * TaskCompletionSource.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using SelveNor;

namespace SelveNor
{
    class RedirectWithAuthenticationHandler : DelegatingHandler
    {
        public static HttpClient CreateHttpClient()
        {
            // Without this, the inner handler would follow redirects itself and SendAsync would
            // never see the 3xx response.
            HttpClientHandler innerHandler = new HttpClientHandler() { AllowAutoRedirect = false };
            HttpClient client = new HttpClient(new RedirectWithAuthenticationHandler { InnerHandler = innerHandler });
            return client;
        }

        protected override Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The returned task is completed by hand from the continuations below.
            TaskCompletionSource<HttpResponseMessage> tcs = new TaskCompletionSource<HttpResponseMessage>();

            // ContinueWith runs on success, fault and cancellation alike, and ResponseOf folds
            // each of these into a response.
            base.SendAsync(request, cancellationToken).ContinueWith(t =>
            {
                HttpResponseMessage response = ResponseOf(t);

                // Only these statuses start a follow-up; every other response goes straight to the
                // caller.
                if (response.StatusCode == HttpStatusCode.Moved ||
                    response.StatusCode == HttpStatusCode.MovedPermanently ||
                    response.StatusCode == HttpStatusCode.Found ||
                    response.StatusCode == HttpStatusCode.Redirect ||
                    response.StatusCode == HttpStatusCode.RedirectMethod ||
                    response.StatusCode == HttpStatusCode.RedirectKeepVerb ||
                    response.StatusCode == HttpStatusCode.TemporaryRedirect ||
                    response.StatusCode == HttpStatusCode.PermanentRedirect)
                {
                    // The new request clones the headers, options and content of the original request.
                    HttpRequestMessage newRequest = CopyRequest(response.RequestMessage);

                    // Change the request for GET according to the redirect status code.
                    if (response.StatusCode == HttpStatusCode.Found ||
                        response.StatusCode == HttpStatusCode.Found ||
                        response.StatusCode == HttpStatusCode.RedirectMethod)
                    {
                        newRequest.Content = null;
                        // The body is dropped because the request becomes a GET.
                        newRequest.Method = HttpMethod.Get;
                    }

                    // A relative Location is resolved against the address of the original request.
                    newRequest.RequestUri = response.Headers.Location != null && !response.Headers.Location.IsAbsoluteUri
                        ? new Uri(response.RequestMessage!.RequestUri!, response.Headers.Location)
                        : response.Headers.Location;

                    // Headers, including credentials, are only kept when the redirect stays on the same origin.
                    if (!IsSameOrigin(response.RequestMessage?.RequestUri, response.Headers.Location))
                    {
                        // For example, a redirect from host A to host B loses every copied header,
                        // including any authorization header.
                        newRequest.Headers.Clear();
                    }

                    // Send the next request.

                    // A failed or cancelled follow-up send is turned into a 503, as for the first send.
                    base.SendAsync(newRequest, cancellationToken).ContinueWith(t2 => tcs.SetResult(ResponseOf(t2)));

                    // Only one redirect is followed, because the follow-up goes to base.SendAsync
                    // and not back through this method. A second 3xx is therefore returned as it
                    // is.
                    return;
                }

                tcs.SetResult(response);
            });

            return tcs.Task;
        }

        private static HttpResponseMessage ResponseOf(Task<HttpResponseMessage> send)
        {
            try
            {
                // Reading Result on a faulted or cancelled task throws, and the exception is
                // caught below.
                return send.Result;
            }
            catch (Exception ex)
            {
                var response = new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
                // The exception message becomes the reason phrase, so the caller sees a status
                // instead of an exception.
                response.ReasonPhrase = ex.Message;
                return response;
            }
        }

        private static bool IsSameOrigin(Uri? original, Uri? location)
        {
            // A missing URI or a relative original counts as a different origin, so headers are
            // cleared.
            if (original == null || location == null || !original.IsAbsoluteUri)
            {
                return false;
            }

            Uri target = location.IsAbsoluteUri ? location : new Uri(original, location);
            // SchemeAndServer compares the scheme, the host and any non-default port, ignoring
            // case. As a result, http and https on the same host differ.
            return Uri.Compare(original, target, UriComponents.SchemeAndServer,
                UriFormat.SafeUnescaped, StringComparison.OrdinalIgnoreCase) == 0;
        }

        private static HttpRequestMessage CopyRequest(HttpRequestMessage oldRequest)
        {
            // The URI is overwritten by SendAsync after copying.
            HttpRequestMessage newrequest = new HttpRequestMessage(oldRequest.Method, oldRequest.RequestUri);

            foreach (var header in oldRequest.Headers)
            {
                // Values are copied as they are, without header parsing.
                newrequest.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            foreach (var property in oldRequest.Options)
            {
                newrequest.Options.Set(new HttpRequestOptionsKey<object?> (property.Key), property.Value);
            }

            if (oldRequest.Content != null)
            {
                // The original body stream is obtained synchronously and wrapped in new content.
                newrequest.Content = new StreamContent(oldRequest.Content.ReadAsStreamAsync().Result);

                // StreamContent starts without the original content headers, such as Content-Type,
                // so they are copied here.
                foreach (var header in oldRequest.Content.Headers)
                {
                    newrequest.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }

            return newrequest;
        }
    }
}
