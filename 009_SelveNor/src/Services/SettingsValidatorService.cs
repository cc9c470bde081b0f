/*
 * Decides whether an automatic sign-in may run and performs it: a request with Windows login
 * credentials goes to the configured sign-in URL, and an API key and e-mail from the reply are
 * stored in the settings and saved. AttemptAutoSignInAsync calls CanAttemptAutoSignIn first as its
 * gate. Silent attempts are throttled per URL by a static tracker, while attempts with UI
 * permission rethrow errors to the caller.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Threading.Tasks;
using SelveNor.Fta;
using SelveNor.HttpHelpers;
using SelveNor.Settings;

namespace SelveNor.Services
{
	public class SettingsValidatorService : ISettingsValidatorService
	{
		private readonly IContentEncodingService xmlEncoder;
		private readonly IHttpRequestServiceFactory httpRequestServiceFactory;

		public SettingsValidatorService( IContentEncodingService xmlEncoder, IHttpRequestServiceFactory httpRequestServiceFactory )
		{
			this.xmlEncoder = xmlEncoder;
			this.httpRequestServiceFactory = httpRequestServiceFactory;
		}

		private class SignInAttemptTracker
		{
			public DateTime NextAttemptAllowed { get; set; }
			public string ServiceUrl { get; set; }

			/// <summary>
			/// Allows one silent attempt per URL every ten minutes, so a retry of the same URL five
			/// minutes later is refused; a different URL is allowed at once and replaces the
			/// remembered one.
			/// </summary>
			public bool IsAttemptAllowed( string url )
			{
				if ( ServiceUrl == url && DateTime.UtcNow < NextAttemptAllowed )
				{
					return false;
				}

				ServiceUrl = url;
				NextAttemptAllowed = DateTime.UtcNow.AddMinutes( 10 );

				return true;
			}
		}

		/// <summary>
		/// Static, so the throttle applies across all instances of this service.
		/// </summary>
		private static readonly SignInAttemptTracker signInAttemptTracker = new SignInAttemptTracker();

		private static bool HasUsedClientLicense( SharedSettings settings )
		{
			return !String.IsNullOrEmpty( settings.ResolvedApiKey );
		}

		public bool CanAttemptAutoSignIn( ISettingsProvider settingsProvider, bool withUiPermission )
		{
			if ( settingsProvider == null )
			{
				throw new ArgumentNullException( "settingsProvider" );
			}

			SharedSettings settings = settingsProvider.CurrentSettings;

			if ( String.IsNullOrEmpty( settings.AutoSignInServiceUrl ) )
			{
				return false;
			}

			if ( !withUiPermission && !String.IsNullOrEmpty( settings.PersistedApiKey ) )
			{
				// no UI interaction allowed, as usual on silent login
				// already signed in, no need for autologin
				return false;
			}

			// Without UI permission, auto sign-in needs AuthenticateOnStartup or a resolved API
			// key.
			return withUiPermission || settings.AuthenticateOnStartup || HasUsedClientLicense( settings );
		}

		public async Task AttemptAutoSignInAsync( ISettingsProvider settingsProvider, bool withUiPermission )
		{
			if ( settingsProvider == null )
			{
				throw new ArgumentNullException( "settingsProvider" );
			}

			if ( CanAttemptAutoSignIn( settingsProvider, withUiPermission ) )
			{
				SharedSettings settings = settingsProvider.CurrentSettings;

				// Both key and user name must be present to skip; a key without a name still
				// triggers a sign-in.
				if ( !String.IsNullOrEmpty( settings.PersistedApiKey ) && !String.IsNullOrEmpty( settings.UserName ) )
				{
					// already logged in
					return;
				}

				string useAutoSignInServiceUrl = settings.AutoSignInServiceUrl;
				try
				{
					if ( !withUiPermission )
					{
						// Interactive attempts bypass the throttle and do not update it.
						if ( !signInAttemptTracker.IsAttemptAllowed( useAutoSignInServiceUrl ) )
						{
							return;
						}
					}
					Uri uri;
					if ( Uri.TryCreate( useAutoSignInServiceUrl, UriKind.Absolute, out uri ) )
					{
						// A URL that is not absolute is skipped silently; a host that cannot be
						// resolved throws into the catch below.
						var host = Dns.GetHostEntry( uri.DnsSafeHost );
						if ( host != null && host.AddressList != null && host.AddressList.Length > 0 )
						{
							var req = httpRequestServiceFactory.Create( uri, settings.Settings, HttpVersion.Version10 );
							req.Accept = xmlEncoder.RequestContentType;
							req.UseWindowsLoginCredentials = true;

							IResponseContentParser parser;
							var response = await req.GetResponseContentAsync();
							var exc = response.CreateResponseException();
							// An error response is thrown so the catch traces it and, with UI
							// permission, rethrows it.
							if ( exc != null ) { throw exc; }
							parser = xmlEncoder.CreateParser( response.Data );

							var useApiKey = parser.GetData( "ApiKeyData/ApiKey" );
							if ( !String.IsNullOrEmpty( useApiKey ) )
							{
								var useUserName = parser.GetData( "ApiKeyData/Email" );
								// Settings are saved only when both key and e-mail arrive; a
								// ServerUrl in the reply also forces the default base URL.
								if ( !String.IsNullOrEmpty( useUserName ) )
								{
									settings.UserName = useUserName;
									settings.PersistedApiKey = useApiKey;

									var remoteAddress = parser.GetData( "ApiKeyData/ServerUrl" );
									if ( !String.IsNullOrEmpty( remoteAddress ) )
									{
										settings.DefaultBaseUrlForced = true;
										settings.DefaultBaseUrl = remoteAddress;
									}

									settingsProvider.Save();
								}
							}

							// A server-reported error is raised only to an interactive caller;
							// silent attempts ignore it.
							if ( withUiPermission )
							{
								var error = parser.GetData( "ApiKeyData/Error" );
								if ( !String.IsNullOrEmpty( error ) )
								{
									throw new TransparentException( error );
								}
							}
						}
					}
				}
				catch ( Exception exc )
				{
					Utils.TraceError( $"Error while querying {useAutoSignInServiceUrl}" );
					Utils.Trace( exc );

					// Silent attempts swallow every error after tracing it, so background callers
					// never see a failure.
					if ( withUiPermission ) { throw; }
				}
			}
		}
	}
}
