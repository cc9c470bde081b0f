/*
 * Sets process-wide HTTPS behaviour through ServicePointManager. EnableSSL tries security
 * protocols in order, policy overrides first and then TrySecurityProtocols, and may prove each
 * with a real request to a validation URL; it falls back to the original protocol if none
 * succeeds. The flags, validation URL and timeout are static, so the search is shared by all
 * instances and runs once per process unless a new verify URI resets it. Subclasses change the
 * candidates by overriding TrySecurityProtocols. CheckHttpsRequestUri is a separate five-second
 * TCP reachability probe.
 */
using SelveNor.Settings;
using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Utils = SelveNor.Utils;

namespace SelveNor.HttpHelpers;

class HttpsConfigurationService : IHttpsConfigurationService
{
    readonly ISharedSettingsValueProvider sharedSettings;
    readonly ISettingsProvider settingsProvider;
    readonly IHttpRequestServiceFactory requestFactory;

    static bool enabledCertificateTrust;
    /// <summary>
    /// Static so protocol selection runs once per process; EnableSSL clears it when a different
    /// verify URI arrives.
    /// </summary>
    static bool adjustedSecurityProtocols;
    /// <summary>
    /// Cached validation target and timeout, filled on first use by ValidateSslUri and
    /// ValidateTimeout and shared by all instances.
    /// </summary>
    static Uri? validateSslUri;
    static int? validateTimeout;

    public HttpsConfigurationService(ISharedSettingsValueProvider sharedSettings, ISettingsProvider settingsProvider, IHttpRequestServiceFactory requestFactory)
    {
        this.sharedSettings = sharedSettings;
        this.settingsProvider = settingsProvider;
        this.requestFactory = requestFactory;
    }

    /// <summary>
    /// Resolves the host and tries a TCP connect to port 443 on the first resolved address; it
    /// returns false if the callback hasn't signalled within five seconds, otherwise whether
    /// EndConnect succeeded.
    /// </summary>
    public bool CheckHttpsRequestUri(Uri uri)
    {
        if (uri == null)
            throw new ArgumentNullException(nameof(uri));

        using var client = new TcpClient();

        var ips = Dns.GetHostAddresses(uri.DnsSafeHost);
        var connectDone = new ManualResetEventSlim(false);
        var connected = false;
        client.BeginConnect(ips[0], 443,
            arx =>
            {
                // The callback closes the client and always signals the event; exceptions are
                // swallowed there because one thrown on the callback's thread would not reach this
                // method.
                try
                {
                    var cl = (TcpClient)arx.AsyncState;
                    try
                    {
                        cl.EndConnect(arx);
                        connected = true;
                    }
                    catch { } // dealing with async continuouation
                    cl.Close();
                }
                catch { } // dealing with async continuouation
                connectDone.Set();
            }, client);

        if (!connectDone.Wait(TimeSpan.FromSeconds(5)))
            return false;
        return connected;
    }

    /// <summary>
    /// Captured once, before the first change, so every later fallback restores the value the
    /// process started with rather than a failed attempt.
    /// </summary>
    static protected SecurityProtocolTypePrivate? originalSecurityProtocol { get; private set; }

#pragma warning disable CA1416 // Не удается проверить совместимость платформы
#pragma warning disable 1591
    [Flags]
    protected enum SecurityProtocolTypePrivate
    {
        /// <summary>Specifies which Secure Sockets Layer (SSL) 3.0 or Transport Layer Security (TLS) 1.X security protocol to enable if an application does not specifically enable one. This value is not supported in the .NET Framework version 4.5 and later.</summary>
        SystemDefault = 0,
        /// <summary>Specifies the Secure Socket Layer (SSL) 3.0 security protocol.</summary>
        Ssl3 = 48,
        /// <summary>Specifies the Transport Layer Security (TLS) 1.0 security protocol. The TLS protocol is defined in IETF RFC 2246.</summary>
        Tls = 192,
        /// <summary>Specifies the Transport Layer Security (TLS) 1.1 security protocol. The TLS protocol is defined in IETF RFC 4346.</summary>
        Tls11 = 768,
        /// <summary>Specifies the Transport Layer Security (TLS) 1.2 security protocol. The TLS protocol is defined in IETF RFC 5246.</summary>
        Tls12 = 3072,
        /// <summary>Specifies the Transport Layer Security (TLS) 1.3 security protocol. The TLS protocol is defined in IETF RFC 8446.</summary>
        Tls13 = 12288
    }
#pragma warning restore 1591
#pragma warning restore CA1416 // Не удается проверить совместимость платформы

    IEnumerable<KeyValuePair<SecurityProtocolTypePrivate, bool>> DetectSupportedSecurityProtocols()
    {
        // Policy protocols come first and are tagged true; defaults from TrySecurityProtocols
        // follow, tagged false. EnableSSL uses the tag to decide whether to validate when no
        // validate policy is set. The sequence is lazy, so policy is read each time it is
        // enumerated.
        foreach (var p in SettingsHelper.GetEnumArrayPolicySetting<SecurityProtocolTypePrivate>(sharedSettings, "ClientSecurityProtocol"))
        {
            Utils.TraceInformation($"Detected ClientSecurityProtocol override {p}");
            yield return new KeyValuePair<SecurityProtocolTypePrivate, bool>(p, true);
        }
        foreach (var securityProtocol in TrySecurityProtocols)
            yield return new KeyValuePair<SecurityProtocolTypePrivate, bool>(securityProtocol, false);
    }

    protected virtual IEnumerable<SecurityProtocolTypePrivate> TrySecurityProtocols
    {
        get
        {
            // By default TLS 1.3 is tried, then TLS 1.2, each as a single flag; the Windows
            // subclass replaces this list.
            yield return SecurityProtocolTypePrivate.Tls13;
            yield return SecurityProtocolTypePrivate.Tls12;
        }
    }

    static void PickValidUrl(params string?[] values)
    {
        foreach (var value in values)
        {
            // TryCreate writes straight into validateSslUri, so a failed candidate leaves it null
            // and the loop moves on; the first non-empty absolute URI wins.
            if (!string.IsNullOrEmpty(value) && Uri.TryCreate(value, UriKind.Absolute, out validateSslUri))
                return;
        }
    }

    Uri ValidateSslUri
    {
        get
        {
            if (validateSslUri == null)
            {
                PickValidUrl(
                    settingsProvider?.CurrentSettings?.DefaultBaseUrl,
                    SettingsHelper.GetStringPolicySetting(sharedSettings, "BaseUrl"), // the policy name of SharedSettingsData.DefaultBaseUrl
                    SettingsHelper.GetStringPolicySetting(sharedSettings, "ClientSecurityProtocolValidateUri"),
                    "https://localhost");
            }
            return validateSslUri;
        }
    }

    TimeSpan ValidateTimeout
    {
        get
        {
            if (validateTimeout == null)
            {
                // The policy is in milliseconds and defaults to 2000; a policy of 5000 gives a
                // five-second timeout.
                validateTimeout = SettingsHelper.GetIntPolicySetting(sharedSettings, "ClientSecurityProtocolValidateTimeout")
                    ?? 2000; // 2s
            }
            return TimeSpan.FromMilliseconds(validateTimeout.Value);
        }
    }

    bool ValidateSsl()
    {
        return Utils.TaskResult(ValidateSslInnerAsync, true);
    }

    async Task<bool> ValidateSslInnerAsync()
    {
        // Only a WebException whose text contains SSL, in any case, gives false. Any other
        // WebException is traced and counted as success. Other exception types, including one
        // built from an error response if it isn't a WebException, reach EnableSSL's per-protocol
        // catch.
        try
        {
            var request = requestFactory.Create(ValidateSslUri, sharedSettings);
            request.Timeout = ValidateTimeout;
            var response = await request.GetResponseContentAsync();
            var exception = response.CreateResponseException();
            if (exception != null)
                throw exception;
        }
        catch (WebException webException)
        {
            Utils.Trace(webException);
            if (webException.ToString().ToUpperInvariant().Contains("SSL"))
            {
                Trace.TraceError(Utils.Format("Unable to adjust {0} to use {1}: system is likely misconfigured. {2}", nameof(ServicePointManager.SecurityProtocol), ServicePointManager.SecurityProtocol, webException.ToString()));
                return false;
            }
        }
        return true;
    }

    public void EnableSSL(Uri? verifyUri)
    {
        // A new verify URI replaces the cached one and makes protocol selection run again on this
        // call.
        if (verifyUri != null && validateSslUri != verifyUri)
        {
            validateSslUri = verifyUri;
            adjustedSecurityProtocols = false;
        }

        if (Utils.EnvironmentInfo.AllowInsecureHttps && !enabledCertificateTrust)
        {
            enabledCertificateTrust = true;
            Utils.TraceVerbose(Utils.LocalizeString("Allow insecure HTTPS connections"));
            ServicePointManager.ServerCertificateValidationCallback =
                delegate (object _1, System.Security.Cryptography.X509Certificates.X509Certificate _2, System.Security.Cryptography.X509Certificates.X509Chain _3, SslPolicyErrors _4)
                {
                    return true;
            };
        }

        if (!adjustedSecurityProtocols)
        {
            // Set before the search, so later calls don't repeat it even when no candidate works.
            adjustedSecurityProtocols = true;

            if (!originalSecurityProtocol.HasValue)
                originalSecurityProtocol = (SecurityProtocolTypePrivate)ServicePointManager.SecurityProtocol;

#pragma warning disable 612, 618 // .NET 3.5
            bool adjusted = false;
            bool? validateSslCertificate = SettingsHelper.GetBoolPolicySetting(sharedSettings, "ClientSecurityProtocolValidate");

            try
            {
                // Each candidate is applied globally before it is checked. When the
                // ClientSecurityProtocolValidate policy is unset, defaults are validated and
                // policy overrides are not. For example, with no policy, Tls13 is set and fails
                // ValidateSsl; then Tls12 is set, passes and is kept.
                foreach (var securityProtocol in DetectSupportedSecurityProtocols())
                {
                    try
                    {
                        Utils.TraceInformation($"Adjusting '{nameof(ServicePointManager)}.{nameof(ServicePointManager.SecurityProtocol)}' to '{securityProtocol.Key}'");
                        ServicePointManager.SecurityProtocol = (SecurityProtocolType)securityProtocol.Key;

                        if (validateSslCertificate.GetValueOrDefault(!securityProtocol.Value) && !ValidateSsl())
                            continue;

                        adjusted = true;
                        break;
                    }
                    catch (Exception ex)
                    {
                        // An exception while applying a protocol, such as a value the runtime
                        // rejects, is logged and the next candidate is tried.
                        Trace.TraceError(Utils.Format("Unable to adjust {0} to use {1}: {2}", nameof(ServicePointManager.SecurityProtocol), securityProtocol.Key, ex.Message));
                    }
                }
            }
            finally
            {
                // Runs even if enumerating the candidates throws, restoring the captured original
                // rather than leaving the last failed candidate in place.
                if (!adjusted)
                {
                    ServicePointManager.SecurityProtocol = (SecurityProtocolType)originalSecurityProtocol.Value;
                    Trace.TraceError(Utils.Format("Unable to adjust {0}, reverting to original value {1}", nameof(ServicePointManager.SecurityProtocol), originalSecurityProtocol.ToString()));
                }
            }

#pragma warning restore 612, 618 // .NET 3.5
            Utils.TraceInformation($"{nameof(ServicePointManager)}.{nameof(ServicePointManager.SecurityProtocol)} is {ServicePointManager.SecurityProtocol}");
        }
    }
}
