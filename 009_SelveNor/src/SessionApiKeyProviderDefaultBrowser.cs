using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Web;
using SelveNor.HttpHelpers;

namespace SelveNor
{
    /// <summary>
    /// Gets the session api key using an external browser
    /// </summary>
    /// <remarks>
    /// It starts a local web server, which reads the api key posted back by the browser
    /// </remarks>
    public class SessionApiKeyProviderDefaultBrowser : ISessionApiKeyProvider, IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly IEnvironmentInformation _environment;
        string _allowedOrigin;

        /// <summary>
        /// The api key got after sucessful sign in. Note that this property has a non public setter.
        /// </summary>
        public string ApiKey { get; private set; }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                listener.Close();
            }
        }

        public SessionApiKeyProviderDefaultBrowser(IEnvironmentInformation environment)
        {
            _environment = environment;
        }

        /// <summary>
        /// Finds an available port
        /// </summary>
        /// <returns></returns>
        static int FreeTcpPort()
        {
            // Binding to port 0 makes the OS pick a free port, and LocalEndPoint reports which
            // one. The socket is closed on return, so the listener can take the port afterwards.
            var l = new IPEndPoint(IPAddress.Loopback, 0);
            using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream,
                ProtocolType.Tcp))
            {
                socket.Bind(l);

                return ((IPEndPoint) socket.LocalEndPoint).Port;
            }
        }

        /// <summary>
        /// Checks if a port is available
        /// </summary>
        /// <param name="port"></param>
        /// <returns></returns>
        static bool IsPortAvailable(int port)
        {
            // Zero never counts as available, so SetUri always replaces it with a concrete port.
            if (port == 0)
                return false;

            var tcpConnInfoArray = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections();

            // Only ports held by active TCP connections count as taken here.
            return !tcpConnInfoArray.Any(c => c.LocalEndPoint.Port == port);
        }

        /// <summary>
        /// The url with needed parameters to open.
        /// </summary>
        /// <remarks>
        /// This url is defined by <see cref="SetUri"/> and appends parameters
        /// </remarks>
        public string BrowserUri { get; private set; }

        /// <summary>
        /// Gets/Sets the port listening http requests. Set to zero to use any available port
        /// </summary>
        public static int TcpPort { get; set; }

        /// <summary>
        /// Sets the URI which is opened in the default browser
        /// </summary>
        /// <param name="uri">Web page which will get api key using callback</param>
        /// <remarks>
        /// Call this method before open <see cref="OpenExternalWindow()" /> to set the URI.
        /// After the browser gets the API key, it must callback and send api_key as query parameter request
        /// </remarks>
        public void SetUri(Uri uri)
        {
            if (uri == null) throw new ArgumentNullException("uri");
            _allowedOrigin = uri.GetLeftPart(UriPartial.Authority);
            // TcpPort is static and shared by all instances. It is fixed here so the page is told
            // the same port RunAsync listens on, which means SetUri must run before RunAsync.
            if (TcpPort == 0 || !IsPortAvailable(TcpPort)) TcpPort = FreeTcpPort();
            BrowserUri = uri + string.Format(CultureInfo.InvariantCulture,"?agent_port={0:0}&agent_name={1}&agent_version={2}", TcpPort,_environment.AppName,_environment.AppVersion);
        }

        /// <summary>
        /// Open the browser <see cref="BrowserUri"/>
        /// </summary>
        /// <returns></returns>
        public bool OpenExternalWindow()
        {
            var psi = new ProcessStartInfo
            {
                FileName = BrowserUri,
                UseShellExecute = true
            };

            // UseShellExecute lets the OS open the URL in the default browser. Process.Start may
            // return null, and the handle is released at once either way.
            Process.Start(psi)?.Dispose();
            return true;
        }

        public Task RunAsync()
        {
            return Utils.ExecuteAndLogErrorAsync(RunAsyncInner);
        }

        async Task RunAsyncInner()
        {
            Trace.WriteLine(string.Format("Listening at port {0:0}", TcpPort));

            // Listen at http://localhost:tcpPort/
            listener.Prefixes.Clear();
            var uriBuilder = new UriBuilder("http", "localhost", TcpPort);
            listener.Prefixes.Add(uriBuilder.ToString());
            listener.Start();

            while (true)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = await listener.GetContextAsync();
                }
                catch (ObjectDisposedException)
                {
                    // Disposing this object closes the listener, which ends the loop here.
                    break;
                }

                if (string.Equals(ctx.Request.HttpMethod, "OPTIONS"))
                {
                    // This answers the browser's preflight so the page from the allowed origin may
                    // send the POST. The response is then completed with 200 below.
                    ctx.Response.Headers.Add("Access-Control-Allow-Origin", _allowedOrigin);
                    ctx.Response.Headers.Add("Access-Control-Allow-Headers", "X-CSRF-Token, X-Requested-With");
                    ctx.Response.Headers.Add("Allow", "OPTIONS, GET, POST");
                }

                if (string.Equals(ctx.Request.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase))
                {
                    // Before SetUri the allowed origin is null, so every POST is rejected with
                    // 403.
                    if (_allowedOrigin == null || !string.Equals(ctx.Request.Headers["Origin"], _allowedOrigin, StringComparison.OrdinalIgnoreCase))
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
                            // The body is read first as form data, e.g. "api_key=abc", and as JSON
                            // only when that yields no key.
                            var bodyCollection = HttpUtility.ParseQueryString(body);

                            // Try to get data from parameters
                            ApiKey = bodyCollection["api_key"];
                            if (string.IsNullOrEmpty(ApiKey))
                            {
                                // parameters not found, try to parse json
                                var jsonReader = new ResponseContentParserJson(body);
                                ApiKey = jsonReader.GetData("api_key");
                            }

                            // All is ok. quit loop
                            if (!string.IsNullOrEmpty(ApiKey))
                            {
                                ctx.Response.StatusCode = 200;
                                ctx.Response.OutputStream.Close();
                                // Only a non-empty key ends the loop. A POST without one is
                                // answered and the listener keeps waiting.
                                break;
                            }
                        }
                    }
                    catch
                    {
                        ctx.Response.StatusCode = 500;
                    }
                }

                // Every request that did not leave the loop above is completed here with 200.
                ctx.Response.StatusCode = 200;
                ctx.Response.OutputStream.Close();
            }
        }

        class CallbackData
        {
            public string api_key { get; set; }
        }
    }
}
