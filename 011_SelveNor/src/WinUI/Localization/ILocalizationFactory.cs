using System;

namespace SelveNor.WinUI.Localization
{
    /// <summary>
    /// Indicates that the implementor supports a method that can generate instances of <see cref="ILocalization" />.
    /// </summary>        
    public interface ILocalizationFactory
    {
        /// <summary>
        /// Gets an instance of this interface specifically configured for the supplied Type.
        /// </summary>
        /// <returns>Returns the localization for the requested type.</returns>
        ILocalization<T> GetLocalization<T>();

        /// <summary>
        /// Gets or sets the branding filter to use for all newly-created localizations.
        /// </summary>
        /// <value>
        /// The branding filter.
        /// </value>
        IBrandingFilter BrandingFilter { get; set; }

        /// <summary>
        /// Returns the cached instance for the type; property providers and the current branding
        /// filter are applied to it on every call.
        /// </summary>
        ILocalization GetLocalization(Type type, params object[] propertyProviders);

        /// <summary>
        /// Registers an enum localization and the resource object from which it should derive.
        /// </summary>
        void RegisterEnumLocalization<T>(Type resourceObjectType, Converter<T, string> getEnumValue)
            where T : struct;

        /// <summary>
        /// Registers a localization factory. Each new registration takes highest priority over previously-registered factories.
        /// </summary>
        /// <param name="localizationFactory">The localization factory.</param>
        /// <param name="isFallback">if set to <c>true</c>, then the registered localization factory will be attempted after those registered prior to calling this method.</param>
        void RegisterLocalizationFactory(Converter<Type, ILocalization> localizationFactory, bool isFallback);

        /// <summary>
        /// Gets or sets a value indicating whether localization instances will be cached in this factory. Set this to true to disable caching.
        /// </summary>
        /// <value>
        ///   <c>true</c> if no cache should be used; otherwise, <c>false</c>.
        /// </value>
        bool NoCache { get; set; }
    }
}
