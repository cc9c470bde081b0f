using System.Collections.Generic;

namespace SelveNor.Localization {
	/// <summary>
	/// Describes a localization extender.
	/// </summary>
	public interface ILocalizationExtender {
		/// <summary>
		/// Initializes a new localization object and assigns the desired visual properties to it.
		/// </summary>
		/// <param name="provider">The provider.</param>
		/// <param name="text">The text to set to the provider.</param>
		/// <returns>
		///   <c>true</c> if the text was assigned; <c>false</c> if the text was denied.
		/// </returns>
		/// <remarks>
		/// This method is called during initialization of the form, during localization of any component
		/// implementing <see cref="ILocalization" /> using this service.
		/// <para>If the text is assigned, the return value should be <c>true</c>. If this object merely reads the text 
		/// or ignores it, the return value should be <c>false</c>.</para>
		/// </remarks>
		bool SetText(object provider, string text);

		/// <summary>
		/// The branding filter is passed in so that extender data can have its strings filtered
		/// before use.
		/// </summary>
		IEnumerable<LocalizationExtenderData> GetExtenderData(object[] propertyProviders, IBrandingFilter brandingFilter);
	}
}
