using System;

namespace SelveNor.Localization {
	/// <summary>
	/// A mechanism to initialize the localization for each component type. Only one active localization object
	/// per type is kept at a point in time.
	/// </summary>
	public interface ILocalizationFactory {
		/// <summary>
		/// Gets the <see cref="ILocalization" /> implementation for the type provided. The returned instance is cached and returned
		/// upon repeated invocations of this method for the same type.
		/// </summary>
		/// <typeparam name="T">The type to retrieve a localization for.</typeparam>
		/// <returns>The <see cref="ILocalization{T}"/> implementation for the type provided.</returns>
		ILocalization<T> GetLocalization<T>();

		/// <summary>
		/// Gets the <see cref="ILocalization" /> implementation for the type provided. The returned instance is cached and returned
		/// upon repeated invocations of this method for the same type.
		/// </summary>
		/// <param name="type">The type to retrieve a localization for.</param>
		/// <param name="propertyProviders">An optional collection of objects to set as property providers before returning the
		/// localization instance.</param>
		/// <returns>The <see cref="ILocalization" /> implementation for the type provided.</returns>
		ILocalization GetLocalization(Type type, params object[] propertyProviders);

		/// <summary>
		/// Registers a converter for enum values of the given type to provide their localized value.
		/// </summary>
		/// <typeparam name="T">The type of the enumeration.</typeparam>
		/// <param name="resourceObjectType">The resource type, for which a localization instance should be retrieved initially.</param>
		/// <param name="getEnumValue">The converter to get the localized string value from an enum value, or <c>null</c> to remove it.</param>
		void RegisterEnumLocalization<T>(Type resourceObjectType, Converter<T, string> getEnumValue) where T : struct;

		/// <summary>
		/// Registers a handler which can create <see cref="ILocalization" /> instances for an object type, which this
		/// factory can use to create <see cref="ILocalization{T}" /> instances.
		/// </summary>
		/// <param name="localizationFactory">The localization factory.</param>
		/// <param name="isFallback">if set to <c>true</c>, the provided localization factory is a fallback if no previous localization object
		/// provides the requested information. If <c>false</c>, the specified factory takes priority.</param>
		void RegisterLocalizationFactory(Converter<Type, ILocalization> localizationFactory, bool isFallback);

		/// <summary>
		/// The currently registered branding filter.
		/// </summary>
		IBrandingFilter BrandingFilter { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether the localization instance provider should skip any caches when invoking
		/// a new instance; set to <c>true</c> to do so. Note that this may cause instability in case of race conditions, so
		/// do not utilize this setting without understanding the risks.
		/// </summary>
		bool NoCache { get; set; }
	}
}
