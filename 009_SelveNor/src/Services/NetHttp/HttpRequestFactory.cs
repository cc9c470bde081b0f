/*
 * Builds HttpRequestService instances for a URI and chooses their HTTP protocol version from
 * per-host policy settings, falling back to the caller's default. OverrideProtocolVersion walks
 * host masks from most to least specific and looks up "HttpVersion_" plus each mask. It stops at
 * the first parsable version that HttpVersionIsValid accepts for the URI scheme. If the loop ends
 * with no version, it consults the UploadUseHttpVersion10 flag. Create wires the chosen version,
 * the settings and the two shared factories into the service.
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
	internal class HttpRequestFactory : IHttpRequestServiceFactory
	{
		readonly HttpRequestService.IHttpMessageHandlerFactory _handlerFactory;
		readonly IHttpClientFactory _httpClientFactory;

		public HttpRequestFactory(HttpRequestService.IHttpMessageHandlerFactory handlerFactory, IHttpClientFactory httpClientFactory)
		{
			_handlerFactory = handlerFactory;
			_httpClientFactory = httpClientFactory;
		}

		public IHttpRequestService Create(Uri uri, ISharedSettingsValueProvider settings, Version defaultProtocolVersion)
		{
			HttpRequestService httpRequest = null;
			try
			{
				httpRequest = Utils.CreateChainedDisposable(
					message => new HttpRequestService(message, OverrideProtocolVersion(uri, settings) ?? defaultProtocolVersion),
					() => new HttpRequestMessage(HttpMethod.Get, uri)
				);
				httpRequest.SharedSettings = settings;
				httpRequest.MessageHandlerFactory = _handlerFactory;
				httpRequest.HttpClientFactory = _httpClientFactory;
			}
			catch
			{
				// Disposes the half-configured service if construction or property assignment
				// throws.
				httpRequest?.Dispose();
				throw;
			}
			return httpRequest;
		}

		/// <summary>
		/// Only plain http URIs reject major versions above 1, so a "2.0" setting applies to https
		/// hosts but not http ones; other schemes always pass.
		/// </summary>
		internal static bool HttpVersionIsValid(Uri uri, Version protocolVersion)
		{
			if (protocolVersion.Major > 1 &&
				string.Equals("http", uri.Scheme, StringComparison.OrdinalIgnoreCase))
			{
				return false;
			}
			return true;
		}

		public static Version OverrideProtocolVersion(Uri uri, ISharedSettingsValueProvider settings)
		{
			Version httpProtocolVersion = null;
			foreach (string hostMask in GetHostMasks(uri.DnsSafeHost))
			{
				httpProtocolVersion = ParseProtocolVersion(settings.GetStringPolicySetting("HttpVersion_" + hostMask));
				if (httpProtocolVersion != null && HttpVersionIsValid(uri, httpProtocolVersion))
					break;
			}

			if (httpProtocolVersion == null)
			{
				bool? useHttp10 = settings.GetBoolPolicySetting("UploadUseHttpVersion10");
				if (useHttp10 != null)
					httpProtocolVersion = useHttp10.Value ? HttpVersion.Version10 : HttpVersion.Version11;
			}
			return httpProtocolVersion;
		}

		private static IEnumerable<string> GetHostMasks(string host)
		{
			yield return host;
			if (Uri.CheckHostName(host) == UriHostNameType.Dns)
			{
				yield return "*." + host;
				// For host "a.b.example.com" the masks are the host, "*.a.b.example.com",
				// "b.example.com", "*.b.example.com", "example.com", "*.example.com", "com",
				// "*.com" and finally "*". IP addresses skip this branch and yield only the host
				// and "*".
				var components = host.Split('.').ToList();
				components.RemoveAt(0);
				while (components.Any())
				{
					string checkHost = string.Join(".", components);
					yield return checkHost;
					yield return "*." + checkHost;
					components.RemoveAt(0);
				}
			}
			yield return "*";
		}

		private static Version ParseProtocolVersion(string version)
		{
			if (String.IsNullOrWhiteSpace(version))
				return null;

			{
				Version httpProtocolVersion;
				if (Version.TryParse(version, out httpProtocolVersion))
					return httpProtocolVersion;
			}
			{
				int httpMajorVersion;
				// Version.TryParse rejects a single number such as "2", so this fallback turns it
				// into version 2.0. Zero, negative and non-numeric values give null.
				if (Int32.TryParse(version, out httpMajorVersion) && httpMajorVersion > 0)
					return new Version(httpMajorVersion, 0);
			}
			return null;
		}
	}
}
