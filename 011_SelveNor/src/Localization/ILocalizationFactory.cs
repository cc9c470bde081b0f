using System;

namespace SelveNor.Localization
{
    /// <summary>
    /// Handles loaclization. Acts as a singleton, and contains the current 
    /// centralized localization ressources.
    /// </summary>
    public interface ILocalizationFactory
    {
        /// <summary>Gets or sets the branding filter.</summary>
        /// <value>The branding filter.</value>
        IBrandingFilter BrandingFilter { get; set; }

        /// <summary>Gets or sets a value indicating whether to try to optimize for speed.</summary>
        /// <value><c>true</c> to try to optimize for speed; otherwise, <c>false</c>.</value>
        bool NoCache { get; set; }

        /// <summary>Gets the localization.</summary>
        /// <typeparam name="T">Type of the localization.</typeparam>
        /// <returns>The localization.</returns>
        ILocalization<T> GetLocalization<T>();

        /// <summary>Gets the localization.</summary>
        /// <param name="type">Type of the localization.</param>
        /// <param name="propertyProviders">An array of property providers.</param>
        /// <returns>The localization.</returns>
        ILocalization GetLocalization(Type type, params object[] propertyProviders);

        /// <summary>Registers the enum localization.</summary>
        /// <param name="resourceObjectType">Type of the resource object.</param>
        /// <typeparam name="T">Type of resource object to register.</typeparam>
        /// <param name="getEnumValue">The get enum value.</param>
        void RegisterEnumLocalization<T>(Type resourceObjectType, Converter<T, string> getEnumValue) where T : struct;

        /// <summary>Registers the localization factory.</summary>
        /// <param name="localizationFactory">The localization factory.</param>
        /// <param name="isFallback">if set to <c>true</c> [is fallback].</param>
        void RegisterLocalizationFactory(Converter<Type, ILocalization> localizationFactory, bool isFallback);
    }
}
