/*
 * Obtains an API key through the system browser. SetUri picks a free loopback port and builds a
 * sign-in address that carries that port and the app's name and version. OpenExternalWindow opens
 * that address, and RunAsync serves a local HTTP listener until the sign-in page POSTs a form body
 * with a non-empty api_key. SetUri must run before RunAsync, because it fixes the port the
 * listener binds to and the origin allowed to post.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Web;

namespace SelveNor.HttpHelpers
{
    public class SessionApiKeyProviderDefaultBrowser : ISessionApiKeyProvider, IDisposable
    {
        private readonly IEnvironmentInformation _environmentInformation;
        /// <summary>
        /// Owned by this instance and closed in Dispose.
        /// </summary>
        private HttpListener listener = new HttpListener();
        /// <summary>
        /// Zero means no port has been chosen yet; SetUri assigns it on the first call and keeps it
        /// on later calls.
        /// </summary>
        private int tcpPort = 0;
        /// <summary>
        /// Holds only the scheme, host and port of the sign-in page. It stays null until SetUri
        /// gets a non-null URI, and while it is null every POST is answered with 403.
        /// </summary>
        private string allowedOrigin;

        public SessionApiKeyProviderDefaultBrowser(IEnvironmentInformation environmentInformation) {
            _environmentInformation = environmentInformation;
        }

        public string ApiKey { get; private set; }

        class CallbackData
        {
            public string api_key { get; set; }
        }

        public void Dispose()
        {
            this.listener.Close();
        }

        /// <summary>
        /// Binding to port 0 makes the operating system assign a free loopback port. The number is
        /// read, and disposing the socket releases the port for the listener.
        /// </summary>
        static int FreeTcpPort()
        {
            IPEndPoint l = new IPEndPoint(IPAddress.Loopback, 0);
            using (Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                s.Bind(l);
                return ((IPEndPoint)s.LocalEndPoint).Port;
            }
        }

        public string BrowserUri { get; private set; }

        public void SetUri(Uri uri)
        {
            if (this.tcpPort == 0)
            {
                this.tcpPort = FreeTcpPort();
            }
            allowedOrigin = uri?.GetLeftPart(UriPartial.Authority);
            // ToString("0") renders the port as plain digits, so port 51234 gives
            // agent_port=51234; the app name and version are appended as given.
            BrowserUri = uri + "?agent_port=" + this.tcpPort.ToString("0", CultureInfo.InvariantCulture) + $"&agent_name={_environmentInformation.AppName}&agent_version={_environmentInformation.AppVersion}";
        }

        public bool OpenExternalWindow()
        {
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = this.BrowserUri;
            psi.UseShellExecute = true;
            // UseShellExecute hands the address to the default handler, normally the browser. The
            // using only disposes the returned Process object, so this call does not wait for the
            // browser.
            using (Process.Start(psi))
            {
            }
            return true;
        }

        public async Task RunAsync()
        {
            Trace.WriteLine($"Listening at port {this.tcpPort:0}");
            listener.Prefixes.Clear();
            // The prefix is the localhost address at tcpPort with a trailing slash, which
            // HttpListener requires.
            var uriBuilder = new UriBuilder("http", "localhost", this.tcpPort);
            listener.Prefixes.Add(uriBuilder.ToString());
            listener.Start();
            // Every request that does not end the loop, including OPTIONS preflights, is answered
            // with an empty body and then closed.
            while (true) {
                var ctx = await listener.GetContextAsync();

                // The preflight reply lets the sign-in page send its cross-origin POST with these
                // custom headers.
                if (string.Equals(ctx.Request.HttpMethod, "OPTIONS"))
                {
                    ctx.Response.Headers.Add("Access-Control-Allow-Origin", allowedOrigin);
                    ctx.Response.Headers.Add("Access-Control-Allow-Headers", "X-CSRF-Token, X-Requested-With");

                    ctx.Response.Headers.Add("Allow", "OPTIONS, GET, POST");
                }

                if (string.Equals(ctx.Request.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase))
                {
                    // Only the sign-in page's own origin may hand over a key.
                    if (allowedOrigin == null || !string.Equals(ctx.Request.Headers["Origin"], allowedOrigin, StringComparison.OrdinalIgnoreCase))
                    {
                        ctx.Response.StatusCode = 403;
                        ctx.Response.OutputStream.Close();
                        continue;
                    }

                    try
                    {
                        using (var reader = new StreamReader(ctx.Request.InputStream))
                        {
                            var body = await reader.ReadToEndAsync();
                            // The body is parsed as form-urlencoded data, so a body of
                            // api_key=abc&x=1 yields abc. ApiKey is replaced on each accepted POST
                            // and becomes null when the field is absent.
                            var callbackData = HttpUtility.ParseQueryString(body);

                            this.ApiKey = callbackData["api_key"];

                            if (!string.IsNullOrEmpty(this.ApiKey))
                            {
                                ctx.Response.StatusCode = 200;
                                ctx.Response.OutputStream.Close();
                                // Leaving the loop completes RunAsync with ApiKey set; the
                                // listener stays open until Dispose.
                                break;
                            }
                        }
                    }
                    catch
                    {
                        ctx.Response.StatusCode = 500;
                    }
                }

                ctx.Response.StatusCode = 200;
                ctx.Response.OutputStream.Close();
            }
        }
    }
}
