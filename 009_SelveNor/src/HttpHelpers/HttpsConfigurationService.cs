using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using SelveNor.Settings;

namespace SelveNor.HttpHelpers
{
	/// <summary>
	/// Blocks the caller until RunAsync finishes, so any failure surfaces wrapped in an
	/// AggregateException.
	/// </summary>
	public static class SessionApiKeyProviderExtensions
	{
		public static void Run(this ISessionApiKeyProvider provider)
		{
			if (provider == null) throw new ArgumentNullException(nameof(provider));
			provider.RunAsync().Wait();
		}
	}


	internal class HttpsConfigurationService : IHttpsConfigurationService
	{
		private readonly ISharedSettingsValueProvider sharedSettings;
		private readonly ISettingsProvider settingsProvider;
		private readonly IHttpRequestServiceFactory requestFactory;

		private static bool _enabledCertificateTrust;
		private static bool _adjustedSecurityProtocols;
		private static Uri? _validateSslUri;
		private static int? _validateTimeout;

		public HttpsConfigurationService(
			
			ISharedSettingsValueProvider sharedSettings,
			ISettingsProvider settingsProvider,
			IHttpRequestServiceFactory requestFactory)
		{
			this.sharedSettings = sharedSettings;
			this.settingsProvider = settingsProvider;
			this.requestFactory = requestFactory;
		}

		public bool CheckHttpsRequestUri(Uri uri)
		{
			if (uri == null) throw new ArgumentNullException(nameof(uri));
			const int Timeout = 5000;
			using (var tcpclient = new TcpClient())
			{
				// Only the first resolved address is tried, and always on port 443 whatever the
				// port of the uri.
				var tcpEndPoint = Dns.GetHostAddresses(uri.DnsSafeHost)[0];
				var connectDone = new System.Threading.ManualResetEventSlim(false);
				var connected = false;
#pragma warning disable IDE0039 // Use local function
				tcpclient.BeginConnect(tcpEndPoint, 443, arx =>
				{
					try
					{
						var tcpclientx = (TcpClient)arx.AsyncState;
						try
						{
							tcpclientx.EndConnect(arx);
							connected = true;
						}
						catch
						{ }
						// The callback closes the client itself; the enclosing using disposes it
						// again when the method returns.
						tcpclientx.Close();
					}
					catch
					{ }
					connectDone.Set();
				}, tcpclient);
#pragma warning restore IDE0039 // Use local function
				// 5000 / 1000.0 gives a 5 s wait. `connected` is only set inside the callback
				// before Set, so a timeout returns false whatever the connect later does.
				return connectDone.Wait(TimeSpan.FromSeconds(Timeout / 1000.0)) && connected;
			}
		}

		protected static SecurityProtocolTypePrivate? originalSecurityProtocol { get; private set; }

		/// <summary>
		/// Yields the protocols enforced by policy settings first, then the default candidates.
		/// </summary>
		private IEnumerable<KeyValuePair<SecurityProtocolTypePrivate, bool>> DetectSupportedSecurityProtocols()
		{
			// check for self enforced (settings)
			foreach (var x in SettingsHelper.GetEnumArrayPolicySetting<SecurityProtocolTypePrivate>(sharedSettings, "ClientSecurityProtocol"))
			{
				Utils.TraceInformation($"Detected {"ClientSecurityProtocol"} override {x}");
				// true marks a policy-enforced entry and decides the validation default in
				// EnableSSL.
				yield return new (x, true);
			}
			// default handling
			foreach (var x in TrySecurityProtocols)
				yield return new (x, false);
		}

		/// <summary>
		/// Can be overriden to detect protocols based on future framework versions.
		/// </summary>
		protected virtual IEnumerable<SecurityProtocolTypePrivate> TrySecurityProtocols
		{
			get
			{
				yield return SecurityProtocolTypePrivate.Tls13;
				yield return SecurityProtocolTypePrivate.Tls12;
			}
		}


		[Flags]
		protected enum SecurityProtocolTypePrivate
		{
			/// <summary>Allows the operating system to choose the best protocol to use, and to block protocols that are not secure.</summary>
			SystemDefault = 0,
			/// <summary>
			/// The values mirror SecurityProtocolType, so the casts to and from
			/// ServicePointManager.SecurityProtocol map directly. 0 maps to SystemDefault.
			/// </summary>
			Ssl3 = (int)SecurityProtocolType.Ssl3,
			Tls = (int)SecurityProtocolType.Tls,
			Tls11 = (int)SecurityProtocolType.Tls11,
			Tls12 = (int)SecurityProtocolType.Tls12,
			Tls13 = 12288
		}

		private static void PickValidUrl(params string?[] values)
		{
			foreach (var x in values)
			{
				// If TryCreate fails it sets the out field to null, so the loop ends holding the
				// first candidate that parsed, or null.
				if (!string.IsNullOrEmpty(x) && Uri.TryCreate(x, UriKind.Absolute, out _validateSslUri))
					break;
			}
		}


		/// <summary>
		/// Get URL to validate SSL, by priority: 
		/// 1. <see cref="ISettingsProvider"/> with <see cref="IAutoConfigurationSettings.DefaultBaseUrl"/> (if set)
		/// 2. registry key BaseUrl (if set)
		/// 3. registry key ClientSecurityProtocolValidateUri (if set)
		/// 4. https://localhost
		/// </summary>
		private Uri ValidateSslUri
		{
			get
			{
				if(_validateSslUri == null)
				{
					// The result is cached in a static field, so the first resolution holds for
					// the whole process unless EnableSSL passes a different URI. The last
					// candidate always parses, so the value is never null afterwards.
					PickValidUrl(
						settingsProvider?.CurrentSettings?.DefaultBaseUrl,
						SettingsHelper.GetStringPolicySetting(sharedSettings, "BaseUrl"),
						SettingsHelper.GetStringPolicySetting(sharedSettings, "ClientSecurityProtocolValidateUri"),
						"https://localhost"
					);
				}

				return _validateSslUri!;
			}
		}

		/// <summary>
		/// Validate timeout - get from ClientSecurityProtocolValidateTimeout or default it to 2000 ms
		/// </summary>
		private TimeSpan ValidateTimeout
		{
			get
			{
				if (!_validateTimeout.HasValue)
					_validateTimeout = SettingsHelper.GetIntPolicySetting(sharedSettings, "ClientSecurityProtocolValidateTimeout") ?? 2000;
				return TimeSpan.FromMilliseconds(_validateTimeout.Value);
			}
		}

		/// <summary>
		/// Tries to test a connection string to see if it is working
		/// </summary>
		private bool ValidateSsl()
		{
			return Utils.TaskResult<bool>(ValidateSslInnerAsync, true);
		}

		private async Task<bool> ValidateSslInnerAsync()
		{
			try
			{
				var subclient = requestFactory.Create(ValidateSslUri, sharedSettings);
				subclient.Timeout = ValidateTimeout;
				var result = await subclient.GetResponseContentAsync();
				var x = result.CreateResponseException();
				if (x != null) throw x;
			}
			catch (WebException x)
			{ 
				Utils.Trace(x);

				var x1String = x.ToString().ToUpperInvariant();
				// Only a WebException whose text mentions SSL fails validation. Any other
				// WebException still counts as success, and other exception types are not caught
				// here.
				if (x1String.Contains("SSL"))
				{
					// System.Security.Authentication.AuthenticationException: The authentication or decryption has failed. ---> System.Security.Cryptography.CryptographicException: The message could not be processed. This may be due to corrupt data or a change in the message during transmission.
					// SSL3 Success, but with a different exception if TLS is not supported or misconfigured.
					Trace.TraceError($"Unable to adjust SecurityProtocol to use {ServicePointManager.SecurityProtocol}: system is likely misconfigured. {x}");
					return false;
				}
			}
			return true;
		}

		public void EnableSSL(Uri? verifyUri)
		{
			// A different verify URI clears the flag, so protocol detection runs again against the
			// new address.
			if (verifyUri != null && _validateSslUri != verifyUri)
			{
				_validateSslUri = verifyUri;
				_adjustedSecurityProtocols = false;
			}

			if (Utils.EnvironmentInfo.AllowInsecureHttps && !_enabledCertificateTrust)
			{
				_enabledCertificateTrust = true;
				Utils.TraceVerbose(Utils.LocalizeString("Allow insecure HTTPS connections"));

				ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => true;
			}
			if (!_adjustedSecurityProtocols)
			{
				_adjustedSecurityProtocols = true;
				// already tried, do not retry
				originalSecurityProtocol ??= (SecurityProtocolTypePrivate)ServicePointManager.SecurityProtocol;

				bool success = false;
				var validate = SettingsHelper.GetBoolPolicySetting(sharedSettings, "ClientSecurityProtocolValidate");

				try
				{
					foreach (var tryProtocol in DetectSupportedSecurityProtocols())
					{
						try
						{
							Utils.TraceInformation($"Adjusting '{nameof(ServicePointManager)}.{nameof(ServicePointManager.SecurityProtocol)}' to '{tryProtocol.Key}'");
							ServicePointManager.SecurityProtocol = (SecurityProtocolType)tryProtocol.Key;
							// If ClientSecurityProtocolValidate is unset, a policy-enforced
							// protocol (Value true) is accepted untested and a default candidate
							// has to pass ValidateSsl. If the setting is present, it applies to
							// every candidate.
							if (!validate.GetValueOrDefault(!tryProtocol.Value) || ValidateSsl())
							{
								success = true;
								break;
							}
						}
						catch (Exception x)
						{
							Trace.TraceError($"Unable to adjust SecurityProtocol to use {tryProtocol.Key}: {x.Message}");
						}
					}
				}
				finally
				{
					if (!success)
					{
						// Also runs when an exception escapes the loop, such as one raised while
						// reading the policy settings. By this point, originalSecurityProtocol was
						// assigned above.
						ServicePointManager.SecurityProtocol = (SecurityProtocolType)originalSecurityProtocol;
						Trace.TraceError($"Unable to adjust SecurityProtocol, reverting to original value {originalSecurityProtocol}");
					}
				}

				Utils.TraceInformation($"{nameof(ServicePointManager.SecurityProtocol)} is {ServicePointManager.SecurityProtocol}");
			}
		}
	}
}
