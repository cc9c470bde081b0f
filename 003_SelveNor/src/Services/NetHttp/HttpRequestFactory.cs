/*
 * Builds GET request services for a URI and picks their HTTP protocol version from policy
 * settings. The host is expanded into broader and broader masks, so a setting for a parent domain
 * or the "*" wildcard applies when the exact host has no entry. If no host entry parses, a global
 * HTTP/1.0 switch is consulted, and only then the caller's default. HttpRequestService checks the
 * chosen version again against the URI scheme.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;

using SelveNor.HttpHelpers;
using SelveNor.Settings;

namespace SelveNor.Services.NetHttp
{
    class HttpRequestFactory : IHttpRequestServiceFactory
    {
        private readonly HttpRequestService.IHttpMessageHandlerFactory _handlerFactory;

        public HttpRequestFactory(HttpRequestService.IHttpMessageHandlerFactory handlerFactory)
        {
            _handlerFactory = handlerFactory;
        }

        /// <summary>
        /// A version found in settings wins over defaultProtocolVersion. If both are null, the
        /// HttpRequestService constructor falls back to HTTP/2. Every service created here shares
        /// the one handler factory given to this instance.
        /// </summary>
        public IHttpRequestService Create(Uri uri, ISharedSettingsValueProvider settings, Version defaultProtocolVersion)
        {
            return new HttpRequestService(new HttpRequestMessage(HttpMethod.Get, uri), OverrideProtocolVersion(uri, settings) ?? defaultProtocolVersion)
            {
                SharedSettings = settings,
                MessageHandlerFactory = _handlerFactory
            };
        }

        internal static bool HttpVersionIsValid(Uri uri, Version protocolVersion)
        {
            // https://docs.microsoft.com/en-us/dotnet/api/system.net.http.httprequestmessage.version
            if (protocolVersion.Major > 1 && string.Equals("http", uri.Scheme, StringComparison.OrdinalIgnoreCase))
                return false;

            return true;
        }

        public static Version OverrideProtocolVersion(Uri uri, ISharedSettingsValueProvider settings)
        {
            Version version = null;

            // Masks run from most to least specific, and the loop stops at the first one that
            // parses to a version valid for the URI. A missing entry, or one like "2" on an http
            // URI, moves on to the next mask.
            foreach (var host in GetHostMasks(uri.DnsSafeHost))
            {
                version = ParseProtocolVersion(SettingsHelper.GetStringPolicySetting(settings, "HttpVersion_" + host));

                if (version != null && HttpVersionIsValid(uri, version))
                    break;
            }

            // The global switch is read only when no host entry parsed at all. When it is unset,
            // null is returned.
            if (version == null)
            {
                var useHttp10 = SettingsHelper.GetBoolPolicySetting(settings, "UploadUseHttpVersion10");

                if (useHttp10.HasValue)
                    version = useHttp10.Value ? HttpVersion.Version10 : HttpVersion.Version11;
            }

            return version;
        }

        /// <summary>
        /// For "files.example.com" this yields "files.example.com", "*.files.example.com",
        /// "example.com", "*.example.com", "com", "*.com" and then "*". An IP address yields only
        /// itself and "*".
        /// </summary>
        private static IEnumerable<string> GetHostMasks(string host)
        {
            yield return host;

            if (Uri.CheckHostName(host) == UriHostNameType.Dns)
            {
                yield return "*." + host;

                var components = host.Split('.').ToList();
                components.RemoveAt(0);

                while (components.Any())
                {
                    var checkHost = string.Join(".", components);
                    yield return checkHost;
                    yield return "*." + checkHost;
                    components.RemoveAt(0);
                }
            }

            yield return "*";
        }

        /// <summary>
        /// Accepts full version strings such as "1.1", or a bare positive major such as "2", which
        /// becomes 2.0. Blank text, "0" and unparsable text give null.
        /// </summary>
        private static Version ParseProtocolVersion(string? version)
        {
            if (string.IsNullOrWhiteSpace(version))
                return null!;

            if (Version.TryParse(version, out var v))
                return v;

            if (int.TryParse(version, out var major) && major > 0)
                return new Version(major, 0);

            return null!;
        }
    }
}
