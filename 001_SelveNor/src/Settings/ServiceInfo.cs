namespace SelveNor.Settings
{
	using System;

	/// <summary>
	/// Immutable structure that describes a service that should be pinned.
	/// </summary>
	[SerializablePortable]
	public struct ServiceInfo : IEquatable<ServiceInfo>
	{
		/// <summary>
		/// Gets the host name of the SelveNor service.
		/// </summary>
		public string ServiceKey { get; }

		/// <summary>
		/// Gets the API key associated with the service.
		/// </summary>
		public string APIKey { get; }

		/// <inheritdoc/>
		public bool Equals(ServiceInfo other)
		{
			// Both host and API key must match; ordinal string equality is used, so host case
			// differences count as different services.
			return this.ServiceKey == other.ServiceKey &&
				this.APIKey == other.APIKey;
		}

		/// <summary>
		/// Gets a value indicating whether the service info is for the same service as <paramref name="settings"/>.
		/// </summary>
		/// <param name="settings"></param>
		/// <returns></returns>
		public bool IsSameAs(ISelveNorServiceRequestSettingsData settings)
		{
			// Throws in the same cases as the constructor, including a null settings object or an
			// unparsable host.
			return this.Equals(new ServiceInfo(settings));
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ServiceInfo"/> struct.
		/// </summary>
		/// <param name="settings"></param>
		/// <exception cref="InvalidOperationException">Thrown when the host of the <paramref name="settings"/> cannot be parsed.</exception>
		public ServiceInfo(ISelveNorServiceRequestSettingsData settings)
		{
			if (settings == null)
			{
				throw new ArgumentNullException(nameof(settings));
			}

			// The key is read before the host so that a missing host still throws from
			// GetServiceKey.
			this.APIKey = settings.ResolvedApiKey;
			this.ServiceKey = GetServiceKey(settings);
		}

		/// <summary>
		/// Gets the service key for the provided service settings.
		/// </summary>
		/// <param name="settings"></param>
		/// <returns></returns>
		public static string GetServiceKey(ISelveNorServiceRequestSettingsData settings)
		{
			// A null settings object reaches the null-uri check and throws
			// InvalidOperationException, not ArgumentNullException.
			var uri = settings?.GetUri("");
			if (uri == null)
			{
				throw new InvalidOperationException();
			}
			// Only the host is kept; scheme, port and path do not take part in identifying the
			// service.
			return uri.Host;
		}
	}
}
