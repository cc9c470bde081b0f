using System;
using System.Net;
using System.Threading.Tasks;
using SelveNor.Fta;
using SelveNor.HttpHelpers;
using SelveNor.Settings;

namespace SelveNor.Services
{
    /// <summary>
    /// Default implementation of <see cref="ISettingsValidatorService"/>
    /// </summary>
    public class SettingsValidatorService : ISettingsValidatorService
    {
        /// <summary>
        /// Static so the throttle is shared by every instance across the process.
        /// </summary>
        private static readonly SignInAttemptTracker signInAttemptTracker =

            new SignInAttemptTracker();

        private readonly IContentEncodingService xmlEncoder;
        private readonly IHttpRequestServiceFactory httpRequestServiceFactory;

        /// <summary>
        /// Initializes a new instance of the <see cref="SettingsValidatorService"/> class.
        /// </summary>
        public SettingsValidatorService(IContentEncodingService xmlEncoder, IHttpRequestServiceFactory httpRequestServiceFactory)
        {
            this.xmlEncoder = xmlEncoder;
            this.httpRequestServiceFactory = httpRequestServiceFactory;
        }

        private static bool HasUsedClientLicense(SharedSettings settings)
        {
            return !string.IsNullOrEmpty(settings.ResolvedApiKey);
        }

        /// <summary>
        /// Determines whether it is allowed to try to automatically sign in with the given
        /// <see cref="ISettingsProvider"/>
        /// </summary>
        /// <param name="settingsProvider">The settings provider to determine the automatic signin attempt from</param>
        /// <param name="withUiPermission">
        /// TRUE, if it is conceivably possible to display error messages to the user
        /// </param>
        /// <returns>
        /// TRUE, if it is allowed to try to automatically sign in, otherwise false
        /// </returns>
        public bool CanAttemptAutoSignIn(ISettingsProvider settingsProvider, bool withUiPermission)
        {
            if (settingsProvider == null)
            {
                throw new ArgumentNullException(nameof(settingsProvider));
            }

            var sds = settingsProvider.CurrentSettings;
            if (string.IsNullOrEmpty(sds.AutoSignInServiceUrl))
            {
                return false;
            }

            // Without UI, a stored API key means no silent sign-in is needed.
            if (!withUiPermission && !string.IsNullOrEmpty(sds.PersistedApiKey))
            {
                return false;
            }

            return withUiPermission || sds.AuthenticateOnStartup || HasUsedClientLicense(sds);
        }

        /// <summary>
        /// Asynchronously attempts to sign in with the given <see cref="ISettingsProvider"/>. This
        /// call can only have an effect if
        /// <see cref="SettingsValidatorService.CanAttemptAutoSignIn"/> returns TRUE for the given
        /// settings provider and <paramref name="withUiPermission"/>
        /// </summary>
        /// <param name="settingsProvider">
        /// The settings provider, not null
        /// </param>
        /// <param name="withUiPermission">
        /// TRUE, if it is conceivably possible to display error messages to the user
        /// </param>
        public async Task AttemptAutoSignInAsync(ISettingsProvider settingsProvider, bool withUiPermission)
        {
            if (settingsProvider == null)
            {
                throw new ArgumentNullException(nameof(settingsProvider));
            }

            if (this.CanAttemptAutoSignIn(settingsProvider, withUiPermission))
            {
                var settings = settingsProvider.CurrentSettings;

                if (!string.IsNullOrEmpty(settings.PersistedApiKey) && !string.IsNullOrEmpty(settings.UserName))
                {
                    // in case AuthenticateOnStartup became persisted, because it
                    // was checked in advanced settings.
                    return;
                }

                var sa = settings.AutoSignInServiceUrl;
                try
                {
                    // Silent attempts to the same URL are throttled to one per ten minutes; UI
                    // attempts are never throttled but reset the window.
                    if (!withUiPermission && !signInAttemptTracker.IsAttemptAllowed(sa))
                    {
                        // do not show warning, avoid spamming
                        return;
                    }

                    Uri uri;
                    if (Uri.TryCreate(sa, UriKind.Absolute, out uri))
                    {
                        // Resolves the host first so an unreachable service fails here; an empty
                        // address list skips the request without an error.
                        var dns = Dns.GetHostEntry(uri.DnsSafeHost);

                        if (dns != null && dns.AddressList != null && dns.AddressList.Length > 0)
                        {
                            var useKAll = httpRequestServiceFactory.Create(uri, settings.Settings, System.Net.HttpVersion.Version10);

                            useKAll.Accept = this.xmlEncoder.RequestContentType;
                            // The request authenticates with the current Windows credentials.
                            useKAll.UseWindowsLoginCredentials = true;

                            IResponseContentParser responseParser;

                            var rd = await useKAll.GetResponseContentAsync();

                            var error = rd.CreateResponseException();

                            if (error != null)
                            {
                                throw error;
                            }

                            responseParser = this.xmlEncoder.CreateParser(rd.Data);

                            string apiKeyNode;

                            apiKeyNode = responseParser.GetData("ApiKeyData/ApiKey");
                            if (!string.IsNullOrEmpty(apiKeyNode))
                            {
                                var en = responseParser.GetData("ApiKeyData/Email");
                                // Settings change only when both key and email come back; the
                                // server URL is optional.
                                if (!string.IsNullOrEmpty(en))
                                {
                                    settings.UserName = en;
                                    settings.PersistedApiKey = apiKeyNode;

                                    var url = responseParser.GetData("ApiKeyData/ServerUrl");
                                    if (!string.IsNullOrEmpty(url))
                                    {
                                        settings.DefaultBaseUrlForced = true;
                                        settings.DefaultBaseUrl = url;
                                    }

                                    settingsProvider.Save();
                                }
                            }

                            if (withUiPermission)
                            {
                                // A service error message is surfaced only when UI is allowed,
                                // since the exception is otherwise swallowed below.
                                var x = responseParser.GetData("ApiKeyData/Error");
                                if (!string.IsNullOrEmpty(x))
                                {
                                    throw new TransparentException(x);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Utils.TraceError(FormattableString.Invariant($"Error while querying {sa}"));
                    Utils.Trace(ex);

                    // Silent attempts only trace failures; UI attempts rethrow so the caller can
                    // show them.
                    if (withUiPermission)
                    {
                        throw;
                    }
                }
            }
        }

        private class SignInAttemptTracker
        {
            public DateTime NextAttemptAllowed { get; set; }

            public string ServiceUrl { get; set; }

            /// <summary>
            /// Allowing an attempt immediately starts the next ten minute window, before the
            /// request succeeds or fails.
            /// </summary>
            public bool IsAttemptAllowed(string url)
            {
                if (this.ServiceUrl == url && DateTime.UtcNow < this.NextAttemptAllowed)
                {
                    return false;
                }

                this.ServiceUrl = url;
                this.NextAttemptAllowed = DateTime.UtcNow.AddMinutes(10);

                return true;
            }
        }
    }
}
