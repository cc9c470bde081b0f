/*
 * Decides which sign-in routes a Windows client may offer against a server by combining policy
 * settings, read once in the constructor, with capabilities detected from the server. RunPollSaml
 * is a static probe that returns a boxed QueryApiResult. That object is the value
 * SetResultFromWorker unboxes from a background worker's result, and applying it fills
 * ServerUsesSessionKeys, SAMLOption, the two flow flags and the per-flow sign-in and sign-out
 * addresses. The Supported properties, PerformSamlAutoLogin and the instance ToSamlApi read that
 * shared state, so they give their "unknown" answers until a result has been applied or a policy
 * has preset it. The static LogOnAsync and StoreWebApiKeyAsync store credentials through a
 * settings provider. DoSamlLogout either ends a session directly or hands a sign-out page to the
 * dialog through PendingWebPage.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using SelveNor.Fta;
using SelveNor.HttpHelpers;
using SelveNor.Settings;
using SelveNor.Wcf;

namespace SelveNor
{
    /// <summary>
    /// Being a struct, each copy holds its own fields, so a result applied to a copy is not seen by
    /// the original. The relativeUrls dictionary is a reference, however, and is shared by copies
    /// until one of them replaces or clears it.
    /// </summary>
    public struct LoginController
    {
        /// <summary>
        /// Doesn't really go here but is used in the same context.
        /// </summary>
        [Serializable]
        private struct QueryApiResultElement
        {
            /// <summary>
            /// Whether or not login over this sequence is supported.
            /// </summary>
            public bool? Supported { get; set; }

            /// <summary>
            /// absolute or relative uri for the login part of this API
            /// </summary>
            public string AuthUrl { get; set; }

            /// <summary>
            /// absolute or relative uri for the logout part of this API
            /// </summary>
            public string LogoutUrl { get; set; }
        }

        /// <summary>
        /// Outcome of one probe, filled by DetectWebLoginSupport or DetectLegacySaml. Exception may
        /// be set while the other fields hold data, and SetResultFromWorker then discards the whole
        /// result.
        /// </summary>
        [Serializable]
        private struct QueryApiResult
        {
            /// <summary>
            /// True if the server actually supports the GetServerInfo operation.
            /// True means that we have information about what supports what - not necessarily that the server actually supports it.
            /// </summary>
            public bool ServerCapabilitiesSupported { get; set; }


            /// <summary>
            /// from SelveNor when querying session support. 
            /// - 0 (NO) if SAML and session logins are disabled
            ///- 1 (AUTO) if SAML and/or session logins are enabled (default)
            ///- 2 (FORCE) if SAML must be forced(ie.session login disabled)
            /// </summary>
            public ServerSAML SAMLSupport { get; set; }

            /// <summary>
            /// exception that is relevant 
            /// </summary>
            public Exception Exception { get; set; }

            /// <summary>
            /// DetectLegacySaml fills only this element, so Session keeps a null Supported, which
            /// SetResultFromWorker reads as enabled.
            /// </summary>
            public QueryApiResultElement SAML { get; set; }

            public QueryApiResultElement Session { get; set; }
        }

        /// <summary>
        /// May be null; SuppressAutoLogOn and GetDomainNames fall back when it is.
        /// </summary>
        private DisplayConfigRequest _request;

        /// <summary>
        /// Taken from the settings' DefaultBaseUrl in the constructor and not reassigned anywhere
        /// here.
        /// </summary>
        private string baseAddress;
        private bool suppressAutoLogOn;

        /// <summary>
        /// Null means unknown: no "IsVersion37" policy and no successful probe yet, or the last
        /// probe failed. True means the server reported its capabilities; false means it did not
        /// and the legacy check was used.
        /// </summary>
        private bool? serverUsesSessionKeys;

        /// <summary>
        /// Policy override for automatic SAML sign-in; null when the policy is not set, leaving the
        /// decision to server data.
        /// </summary>
        private bool? performSamlAutoLoginSetting;
        private EnabledLoginSequence enabledLoginSequence;
        private WebLoginPreference? _optionWebLoginPreference;
        private ServerSAML samlOption;
        private bool enableSessionFlow;
        private bool enableSamlFlow;

        /// <summary>
        /// Flow fixed by policy; FlowByApiKey returns it when no persisted key decides the flow.
        /// </summary>
        private WebLoginFlowVersion? flowVersionFixed;
        private bool samlVersionExamined;
        /// <summary>
        /// Keyed by (operation, flow); values are either absolute or relative, and relative ones
        /// are resolved against the base address in ToSamlApi.
        /// </summary>
        private Dictionary<Tuple<SamlOperation, WebLoginFlowVersion>, Uri> relativeUrls;

        /// <summary>The page the sign-in dialog must show (a SAML logout).</summary>
        private Uri pendingWebPage;

        public string BaseAddress
        {
            get { return baseAddress; }
        }

        public bool SuppressAutoLogOn
        {
            get { return suppressAutoLogOn; }
            set { suppressAutoLogOn = value; }
        }

        /// <summary>
        /// The chained this() zero-initialises every field first, which a struct needs before its
        /// property setters can be called in the constructor body.
        /// </summary>
        public LoginController(SharedSettings settings, DisplayConfigRequest request)
            : this()
        {
            if (settings == null) throw new ArgumentNullException("settings");
            _request = request;
            SuppressAutoLogOn = _request?.SuppressAutoLogOn ?? true;
            baseAddress = ((SharedSettingsData)settings).DefaultBaseUrl;
            // Precedence: an explicit EnabledLoginSequence policy wins; otherwise DisableSamlLogin
            // set to true gives SamlDisabled; otherwise both sequences are enabled.
            var wPolicyEnabledLoginSequence = SettingsHelper.GetEnumPolicySetting<EnabledLoginSequence>(settings, "EnabledLoginSequence");
            if (wPolicyEnabledLoginSequence.HasValue)
            {
                enabledLoginSequence = wPolicyEnabledLoginSequence.Value;
            }
            else if (SettingsHelper.GetBoolPolicySetting(settings, "DisableSamlLogin") ?? false)
            {
                enabledLoginSequence = EnabledLoginSequence.SamlDisabled;
            }
            else
            {
                enabledLoginSequence = EnabledLoginSequence.BothEnabled;
            }
            performSamlAutoLoginSetting = SettingsHelper.GetBoolPolicySetting(settings, "AutoSamlLogin");
            _optionWebLoginPreference = SettingsHelper.GetEnumPolicySetting<WebLoginPreference>(settings, "SamlLoginPreference");
            flowVersionFixed = SettingsHelper.GetEnumPolicySetting<WebLoginFlowVersion>(settings, "WebLoginFlowVersion");
            relativeUrls = new Dictionary<Tuple<SamlOperation, WebLoginFlowVersion>, Uri>();

            // A flow fixed by policy counts as already examined.
            samlVersionExamined = flowVersionFixed.HasValue;
            ServerUsesSessionKeys = SettingsHelper.GetBoolPolicySetting(settings, "IsVersion37");
            // Without a policy, SAML starts as ENABLED, so SamlSupported can be true before any
            // server contact.
            SAMLOption = SettingsHelper.GetEnumPolicySetting<ServerSAML>(settings, "ServerSAML") ?? ServerSAML.ENABLED;
            // Both flags stay false until a probe result arrives, so PerformSamlAutoLogin's last
            // check is false until then.
            EnableSessionFlow = false;
            EnableSAMLFlow = false;
        }

        /// <summary>
        /// Returns the error to report, or null once the result has been applied. On any error only
        /// ServerUsesSessionKeys is reset and the other detected fields keep their earlier values.
        /// </summary>
        public Exception SetResultFromWorker(RunWorkerCompletedEventArgs e)
        {
            if (e == null) throw new ArgumentNullException("e");
            // e.Result is read only when e.Error is null, because a BackgroundWorker's
            // RunWorkerCompletedEventArgs.Result throws when an error is set.
            var wResult = e.Error == null
                ? (QueryApiResult?)e.Result
                : null;
            // An exception carried inside the probe result, such as the disabled-API error from
            // DetectWebLoginSupport, also counts as a failure.
            var wConnectionError = e.Error ?? wResult?.Exception;
            if (wConnectionError != null)
            {
                ServerUsesSessionKeys = null; // Unknown again, so later calls query the server anew.
                return wConnectionError;
            }
            else
            {
                // Requires e.Result to be a QueryApiResult as boxed by RunPollSaml.
                var wOperationResult = wResult.Value;
                ServerUsesSessionKeys = wOperationResult.ServerCapabilitiesSupported;
                SAMLOption = wOperationResult.SAMLSupport;
                // A null Supported counts as enabled. For example, the legacy probe leaves
                // Session.Supported null, so EnableSessionFlow becomes true.
                EnableSAMLFlow = wOperationResult.SAML.Supported??true;
                EnableSessionFlow = wOperationResult.Session.Supported??true;
                // The sign-in and sign-out addresses the server reported were read but never used:
                // they are kept for ToSamlApi.
                SetRelativeUrls(WebLoginFlowVersion.Saml, wOperationResult.SAML);
                SetRelativeUrls(WebLoginFlowVersion.Session, wOperationResult.Session);
                return wConnectionError;
            }
        }

        /// <summary>
        /// With verbose logging, a DNS lookup of the host is logged first and its failure is kept
        /// as the first error. Then the capabilities query runs; a thrown error or a null result
        /// sends control to the legacy probe. If the final result carries an exception and an
        /// earlier error exists, the earlier one replaces it. For example, if DNS fails, the query
        /// throws and the legacy probe gets a WebException, the DNS error is reported. If the
        /// legacy probe succeeds, the earlier errors are dropped.
        /// </summary>
        public static object RunPollSaml(Uri baseUrl)
        {
            QueryApiResult? wData = null;
            Exception wException = null;
            if (Utils.VerboseLoggingEnabled)
                wException = Utils.ExecuteAndReturnError(() => CheckAndLogDns(baseUrl.DnsSafeHost));

            var wResultQuery = Utils.ExecuteAndReturnError(() => wData = DetectWebLoginSupport(baseUrl));

            // A query that threw supplies no data, so the legacy probe below runs instead.
            if (wResultQuery != null)
            {
                wData = null;
                wException = wException ?? wResultQuery;
            }

            // DetectWebLoginSupport also returns null when the server does not report capability
            // support, which likewise leads to the legacy probe.
            QueryApiResult wResult =
                wData
                ?? DetectLegacySaml(baseUrl);

            if (wResult.Exception != null && wException != null)
            {
                wResult.Exception = wException;
            }

            return wResult;
        }

        /// <summary>
        /// Requests the SAML sign-in address and checks where redirects end. A final host other
        /// than the base host marks SAML as supported and enabled; the same host marks it
        /// unsupported. A WebException, which HttpWebRequest also raises for HTTP error statuses,
        /// marks it unsupported and stores the error. Any other exception stores only the error,
        /// leaving Supported null.
        /// </summary>
        private static QueryApiResult DetectLegacySaml(Uri baseUri)
        {
            // Perform reduced probe for SAMLv1:
            // fetch /saml
            // expect to be logged out
            // check the redirect URI
            // if we're being directed to another host it's SAMLv1
            var wResultElement = new QueryApiResultElement();
            var wResult = new QueryApiResult();
            try
            {
                var wRedirCheck = (HttpWebRequest)WebRequest.Create(ToSamlApi(baseUri, SamlOperation.Login, WebLoginFlowVersion.Saml));
                wRedirCheck.Method = "GET";
                wRedirCheck.Accept = "text/html";
                using (var wResponse = wRedirCheck.GetResponse())
                {
                    // HttpWebRequest follows redirects by default, so ResponseUri is the last
                    // address reached. Only the host name is compared; a change of port or scheme
                    // alone does not count.
                    if (wResponse.ResponseUri.Host != baseUri.Host)
                    {
                        wResultElement.Supported = true;
                        wResult.SAMLSupport = ServerSAML.ENABLED;
                    }
                    else
                        wResultElement.Supported = false;
                }
            }
            catch (WebException ex)
            {
                wResultElement.Supported = false;
                wResult.Exception = ex;
            }
            catch (Exception ex)
            {
                wResult.Exception = ex;
            }

            wResult.SAML = wResultElement;
            return wResult;
        }

        private static SharedSettings CurrentSettings
        {
            get { return MigrationUtils.Instance.CurrentSettings; }
        }

        /// <summary>
        /// Waits synchronously for the server's capabilities. If they are reported, FORCE disables
        /// the session flow and DISABLED disables the SAML flow; otherwise each flow is marked
        /// supported with the server's addresses. If the server reports its API as disabled, the
        /// result still carries the data but also an upload exception. Returns null when
        /// capabilities are not supported.
        /// </summary>
        private static QueryApiResult? DetectWebLoginSupport(Uri baseUrl)
        {
            CurrentSettings.CloneSerializablePart().DefaultBaseUrl = baseUrl.ToString();
            using (var wUploader = new Uploader(ClassFactory.Instance, true))
            {
                var wQueryInfoResult = Utils.TaskResult(wUploader.GetServerCapabilitiesAsync(baseUrl));
                if (wQueryInfoResult.Supported)
                {
                    var wWLogon = new QueryApiResult
                    {
                        ServerCapabilitiesSupported = true,
                        SAMLSupport = wQueryInfoResult.SAML,
                    };
                    if (wWLogon.SAMLSupport == ServerSAML.FORCE)
                    {
                        wWLogon.Session = new QueryApiResultElement
                        {
                            Supported = false
                        };
                    }
                    else
                    {
                        wWLogon.Session = new QueryApiResultElement
                        {
                            Supported = true,
                            AuthUrl = wQueryInfoResult.WebAuthUrl,
                            LogoutUrl = wQueryInfoResult.WebLogoutUrl,
                        };
                    }

                    if (wWLogon.SAMLSupport == ServerSAML.DISABLED)
                    {
                        wWLogon.SAML = new QueryApiResultElement
                        {
                            Supported = false
                        };
                    }
                    else
                    {
                        wWLogon.SAML = new QueryApiResultElement
                        {
                            Supported = true,
                            AuthUrl = wQueryInfoResult.SamlAuthUrl ?? "/saml",
                            LogoutUrl = wQueryInfoResult.SamlLogoutUrl ?? "/saml/api/logout",
                        };
                    }
                    if (!wQueryInfoResult.ApiEnabled)
                    {
                        wWLogon.Exception =
                            ClassFactory.Instance.CreatePolicy<IExceptionFactory>().CreateUploadException(new ErrorInfo
                            {
                                ErrorCode = HttpErrorCode.SERVER_SERVICE_UNAVAILABLE,
                                ErrorMessage = Messages.APIDisabled,
                            }, null);
                    }
                    return wWLogon;
                }
            }
            return default(QueryApiResult?);
        }

        /// <summary>
        /// Lookup used only for trace output; Dns.GetHostEntry throws on failure, and RunPollSaml
        /// keeps that exception as the first error.
        /// </summary>
        private static void CheckAndLogDns(string host)
        {
            Utils.TraceInformation("Resolving DNS for host " + host + ".");
            var wHostEntity = Dns.GetHostEntry(host);
            Utils.TraceInformation(string.Format(CultureInfo.InvariantCulture, "{0} resolved to {1} entries: {2}.", host, wHostEntity.AddressList.Length, string.Join("; ", Array.ConvertAll(wHostEntity.AddressList, a => a.ToString()))));
        }

        /// <summary>
        /// Lazy iterator: nothing runs until enumerated. Local DNS domain suffixes come first when
        /// query is true, then the request's default e-mail domains; duplicates are not removed.
        /// </summary>
        public IEnumerable<string> GetDomainNames(bool query)
        {
            if (query)
                foreach (var wDomainSuffix in NativeMethods.FindDnsDomainNames())
                    yield return wDomainSuffix;

            if (_request?.DefaultEmailDomains != null)
                foreach (var wDomainSuffix in _request.DefaultEmailDomains)
                    yield return wDomainSuffix;
        }

        /// <summary>
        /// Reads the first TXT record of "_selvenor.&lt;domain&gt;"; ".example.com" becomes
        /// "_selvenor.example.com". Returns null when none exist.
        /// </summary>
        public static string GetServiceAddressFromDns(string domainName)
        {
            if (domainName == null) throw new ArgumentNullException("domainName");
            return
                NativeMethods.GetTxtRecords("_selvenor." + domainName.TrimStart('.'))
                    .FirstOrDefault();
        }

        /// <summary>
        /// A persisted key's source decides the flow. With no key, or any other source such as
        /// Manual, the policy-fixed flow is returned, which may be null.
        /// </summary>
        public WebLoginFlowVersion? FlowByApiKey(SharedSettingsData settings)
        {
            if (settings == null) throw new ArgumentNullException("settings");
            if (!string.IsNullOrEmpty(settings.PersistedApiKey))
            {
                switch (settings.ApiKeySource)
                {
                    case ApiKeySource.PersistAsSamlSession:
                        return WebLoginFlowVersion.Saml;
                    case ApiKeySource.PersistAsApiSession:
                        return WebLoginFlowVersion.Session;
                }
            }
            return flowVersionFixed;
        }

        /// <summary>
        /// Gets or sets detected capability of server.
        /// </summary>
        /// <value><c>true</c> if 3.8, password is not reused.</value>
        public bool? ServerUsesSessionKeys
        {
            get { return serverUsesSessionKeys; }
            set { serverUsesSessionKeys = value; }
        }

        /// <summary>
        /// Policy first; otherwise SAML auto sign-in follows from a server that does not use
        /// session keys; false when nothing is known.
        /// </summary>
        private bool performSamlAutoLogin
        {
            get
            {
                if (performSamlAutoLoginSetting != null)
                    return performSamlAutoLoginSetting.Value;
                if (ServerUsesSessionKeys.HasValue)
                    return !ServerUsesSessionKeys.Value;
                return false;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the client must use automatic SAML login or not.
        /// </summary>
        /// <value><c>true</c> if perform sam login; otherwise, <c>false</c>.</value>
        public bool PerformSamlAutoLogin
        {
            // Checks run in order: unknown server gives false, then server-forced SAML gives true,
            // then the policy value, then a legacy API login gives false. Only then is SAML chosen
            // automatically when it is enabled and supported and the session flow is unavailable.
            // For example, a session-key server with both flows enabled and no policy gives false;
            // if the server reported Session.Supported false, it gives true.
            get
            {
                if (!ServerUsesSessionKeys.HasValue) return false; // Unknown: No action.

                if (SAMLOption == ServerSAML.FORCE)
                    return true;
                if (performSamlAutoLoginSetting != null)
                    return performSamlAutoLoginSetting.Value;
                if (APILoginSupported)
                    return false;
                return EnableSAMLFlow && SamlSupported && (!EnableSessionFlow || !SessionLoginSupported);
            }
        }

        public WebLoginPreference OptionWebLoginPreference(WebLoginFlowVersion loginFlow)
        {
            return OptionWebLoginPreferenceIfKnown(loginFlow) ?? WebLoginPreference.Disabled;
        }

        /// <summary>
        /// A policy preference applies to every flow. Otherwise, for a session-key server SAML is
        /// External and Session is Internal; for a legacy server SAML is Internal and every other
        /// flow is Disabled. Returns null when there is no policy and the server is unknown.
        /// </summary>
        private WebLoginPreference? OptionWebLoginPreferenceIfKnown(WebLoginFlowVersion loginFlow)
        {
            if (_optionWebLoginPreference != null) return _optionWebLoginPreference.Value;
            if (!ServerUsesSessionKeys.HasValue) return null;
            if (ServerUsesSessionKeys.Value)
            {
                switch (loginFlow)
                {
                    case WebLoginFlowVersion.Saml:
                        return WebLoginPreference.External;
                    case WebLoginFlowVersion.Session:
                        return WebLoginPreference.Internal;
                    default:
                        return WebLoginPreference.Disabled;
                }
            }
            else
            {
                switch (loginFlow)
                {
                    case WebLoginFlowVersion.Saml:
                        return WebLoginPreference.Internal;
                    default:
                        return WebLoginPreference.Disabled;
                }
            }
        }

        /// <summary>
        /// An unknown preference does not rule a flow out; the other checks in the Supported
        /// properties decide.
        /// </summary>
        private bool CanSupportFlowByLoginPreference(WebLoginFlowVersion flow)
        {
            var wWebLoginPreference = OptionWebLoginPreferenceIfKnown(flow);
            if (wWebLoginPreference == null) return true;
            return wWebLoginPreference != WebLoginPreference.Disabled;
        }

        /// <summary>
        /// Also true when the "IsVersion37" policy preset the value, without any server call.
        /// </summary>
        public bool ServerContacted => ServerUsesSessionKeys != null;

        /// <summary>
        /// Before any probe, SAMLOption is ENABLED from the constructor and the preference is
        /// unknown, so this is true unless policy disables SAML or sets a Disabled preference.
        /// </summary>
        public bool SamlSupported => // If true, this option is allowed by Policy (if policy specifies it)
            enabledLoginSequence != EnabledLoginSequence.SamlDisabled && // Policy check
            CanSupportFlowByLoginPreference(WebLoginFlowVersion.Saml) && // Preferred logon type check
            SAMLOption != ServerSAML.DISABLED // Server qualification check
            ;

        /// <summary>
        /// Requires the server to be known to use session keys, so it is false before contact.
        /// </summary>
        public bool SessionLoginSupported =>
            ServerUsesSessionKeys.GetValueOrDefault(false) &&           // Server qualification check. False matches the behavior pre-3.8
            enabledLoginSequence != EnabledLoginSequence.SamlOnly &&    // Policy check
            CanSupportFlowByLoginPreference(WebLoginFlowVersion.Session) && // Preferred logon type check
            SAMLOption != ServerSAML.FORCE                              // Server should overwrite SAML login as only accepted login type
            ;

        /// <summary>
        /// True only for a known legacy server (ServerUsesSessionKeys false); the default of true
        /// makes an unknown server give false.
        /// </summary>
        public bool APILoginSupported => !ServerUsesSessionKeys.GetValueOrDefault(true) && enabledLoginSequence != EnabledLoginSequence.SamlOnly;

        public bool ExternalLoginSupported =>
            ServerUsesSessionKeys.GetValueOrDefault(false)
            ;

        public ServerSAML SAMLOption
        {
            get { return samlOption; }
            set { samlOption = value; }
        }

        public bool EnableSessionFlow
        {
            get { return enableSessionFlow; }
            set { enableSessionFlow = value; }
        }

        public bool EnableSAMLFlow
        {
            get { return enableSamlFlow; }
            set { enableSamlFlow = value; }
        }

        /// <summary>
        /// Login maps to "api" for every flow. Logout maps to "api/logout" for the Session flow and
        /// to "logout" for the others, and any other operation throws.
        /// </summary>
        private static string SamlOperationUrl(SamlOperation samlOperation, WebLoginFlowVersion samlFlowVersion)
        {
            switch (samlOperation)
            {
                case SamlOperation.Login:
                    return "api";
                case SamlOperation.Logout:
                    return samlFlowVersion == WebLoginFlowVersion.Session ? "api/logout" : "logout";
                default:
                    throw new NotSupportedException(samlOperation.ToString());
            }
        }

        /// <summary>
        /// After this, the instance ToSamlApi falls back to the built-in paths until SetRelativeUrl
        /// creates a new dictionary.
        /// </summary>
        public void ClearRelativeUrls()
        {
            relativeUrls = null;
        }

        /// <summary>
        /// Empty or null addresses are skipped, so any stored entry for that key is kept. A
        /// malformed address makes the Uri constructor throw a UriFormatException out of
        /// SetResultFromWorker.
        /// </summary>
        private void SetRelativeUrls(WebLoginFlowVersion version, QueryApiResultElement element)
        {
            if (!string.IsNullOrEmpty(element.AuthUrl))
                SetRelativeUrl(version, SamlOperation.Login, new Uri(element.AuthUrl, UriKind.RelativeOrAbsolute));
            if (!string.IsNullOrEmpty(element.LogoutUrl))
                SetRelativeUrl(version, SamlOperation.Logout, new Uri(element.LogoutUrl, UriKind.RelativeOrAbsolute));
        }

        public void SetRelativeUrl(WebLoginFlowVersion version, SamlOperation operation, Uri relativeUri)
        {
            if (relativeUrls == null) relativeUrls = new Dictionary<Tuple<SamlOperation, WebLoginFlowVersion>, Uri>();
            // A later address for the same operation and flow overwrites the earlier one.
            relativeUrls[Tuple.Create(operation, version)] = relativeUri;
        }

        /// <summary>
        /// Converts to SAML API url.
        /// </summary>
        /// <param name="samlUri">The saml URI.</param>
        /// <param name="samlOperation">The operation.</param>
        /// <param name="samlFlowVersion">The login flow.</param>
        /// <returns>Uri.</returns>
        public static Uri ToSamlApi(Uri samlUri, SamlOperation samlOperation, WebLoginFlowVersion samlFlowVersion)
        {
            string wFolder;
            switch (samlFlowVersion)
            {
                case WebLoginFlowVersion.Saml:
                    wFolder = "saml";
                    break;
                case WebLoginFlowVersion.Session:
                    wFolder = "session";
                    break;
                default:
                    return null;
            }

            return new Uri(samlUri, wFolder + "/" + SamlOperationUrl(samlOperation, samlFlowVersion));
        }

        /// <summary>
        /// Its argument order (flow before operation) selects this overload rather than the static
        /// one. An address stored from the server wins, with relative ones resolved against
        /// samlUri. Without one, the Session flow returns null unless the server is known to use
        /// session keys, and the other flows use the built-in paths.
        /// </summary>
        public Uri ToSamlApi(Uri samlUri, WebLoginFlowVersion flowVersion, SamlOperation samlOperation)
        {
            var wOperationTag = Tuple.Create(samlOperation, flowVersion);
            if (relativeUrls != null && relativeUrls.ContainsKey(wOperationTag))
            {
                var wRelativeUri = relativeUrls[wOperationTag];
                if (!wRelativeUri.IsAbsoluteUri) return new Uri(samlUri, wRelativeUri);
                return wRelativeUri;
            }

            if (flowVersion == WebLoginFlowVersion.Session && !ServerUsesSessionKeys.GetValueOrDefault(false))
                return null;

            return ToSamlApi(samlUri, samlOperation, flowVersion);
        }

        /// <summary>
        /// The page the sign-in dialog is asked to show (set by DoSamlLogout), or null.
        /// </summary>
        public Uri PendingWebPage => pendingWebPage;

        /// <summary>
        /// Signs out of the server's web session of the given flow. A session key is ended by the server's
        /// API; a SAML sign-out needs the identity provider's page, so it is left to the sign-in dialog
        /// (PendingWebPage) and true is returned: the caller shows the dialog.
        /// </summary>
        public bool DoSamlLogout(IWin32Window owner, Uri baseUri, WebLoginFlowVersion flowVersion)
        {
            // No sign-out address means there is nothing to do, so false is returned.
            var logoutUri = ToSamlApi(baseUri, flowVersion, SamlOperation.Logout);
            if (logoutUri == null)
                return false;
            if (flowVersion == WebLoginFlowVersion.Session)
            {
                // Errors from ending the session go to FormUtils.ExecuteAndShowError with owner as
                // the parent window, and false is returned either way because no page needs
                // showing.
                FormUtils.ExecuteAndShowError(() =>
                {
                    using (var uploader = new Uploader(ClassFactory.Instance))
                        Utils.TaskWait(uploader.DeleteSessionAsync());
                }, owner);
                return false;
            }
            pendingWebPage = logoutUri;
            return true;
        }

        /// <summary>
        /// Signs in with e-mail and password (the server's /login): the server's API key is stored in the
        /// provider's settings with the address that answered, and the account settings are read.
        /// </summary>
        public static async Task LogOnAsync(ISettingsProvider settingsProvider, string serverAddress, string userName, string password)
        {
            // Address and user name go only into a cloned request, so the live settings are not
            // changed before CheckLogOnAsync. If that call throws, ApiKeySource is not changed and
            // nothing is saved.
            if (settingsProvider == null) throw new ArgumentNullException("settingsProvider");
            var request = settingsProvider.CurrentSettings.CloneSerializablePart();
            request.DefaultBaseUrl = serverAddress;
            request.UserName = userName;
            using (var uploader = new Uploader(ClassFactory.Instance, true))
            {
                uploader.SettingsProvider = settingsProvider;
                await uploader.CheckLogOnAsync(request, password);
            }
            settingsProvider.CurrentSettings.ApiKeySource = ApiKeySource.Manual;
            settingsProvider.Save();
        }

        /// <summary>
        /// Keeps the API key that a web sign-in of the given flow handed over: the account is read with it
        /// (which gives the user name), then the key is stored as that flow's session key.
        /// </summary>
        public static async Task StoreWebApiKeyAsync(ISettingsProvider settingsProvider, string serverAddress, string apiKey, WebLoginFlowVersion flowVersion)
        {
            // The key is set as a one-time key on the live settings only for the account read,
            // then moved to PersistedApiKey. If the read throws, nothing after it runs and Save is
            // not called.
            if (settingsProvider == null) throw new ArgumentNullException("settingsProvider");
            var settings = settingsProvider.CurrentSettings;
            settings.DefaultBaseUrl = serverAddress;
            settings.OnetimeApiKey = apiKey;
            using (var uploader = new Uploader(ClassFactory.Instance, true))
            {
                uploader.SettingsProvider = settingsProvider;
                await uploader.Services.ReadSettingsAsync(settings);
            }
            settings.OnetimeApiKey = null;
            settings.PersistedApiKey = apiKey;
            // Recorded so that FlowByApiKey maps the key back to its flow: SAML gives
            // PersistAsSamlSession, and any other flow gives PersistAsApiSession.
            settings.ApiKeySource = flowVersion == WebLoginFlowVersion.Saml ? ApiKeySource.PersistAsSamlSession : ApiKeySource.PersistAsApiSession;
            settingsProvider.Save();
        }
    }
}
