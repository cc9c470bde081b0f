namespace SelveNor.Localization {
	/// <summary>
	/// Describes localization objects.
	/// </summary>
	public interface ILocalization {
		/// <summary>
		/// Get a string value.
		/// </summary>
		/// <param name="propertyName">The property name.</param>
		/// <returns>The value of the property entry.</returns>
		string GetString(string propertyName);

		/// <summary>
		/// Gets an object value of any possible type.
		/// </summary>
		/// <param name="propertyName">The property name.</param>
		/// <returns>The value of the property entry.</returns>
		object GetObject(string propertyName);

		/// <summary>
		/// Applies the resources on a property provider.
		/// </summary>
		/// <param name="propertyProvider">The property provider object, such as a Form.</param>
		/// <param name="objectName">The object name to apply the localized value to.</param>
		/// <returns><c>true</c> if the requested resource was found; otherwise, <c>false</c>.</returns>
		bool ApplyResources(object propertyProvider, string objectName);

		/// <summary>
		/// Applies the resources on a property provider.
		/// </summary>
		/// <param name="propertyProvider">The property provider object, such as a Form.</param>
		/// <param name="objectName">The object name to apply the localized value to.</param>
		/// <param name="text">The text.</param>
		/// <returns><c>true</c> if the requested resource was found; otherwise, <c>false</c>.</returns>
		bool ApplyResources(object propertyProvider, string objectName, string text);

		/// <summary>
		/// Sets the branding filter.
		/// </summary>
		/// <param name="brandingFilter">The branding filter.</param>
		void SetFilter(IBrandingFilter brandingFilter);

		/// <summary>
		/// Sets a list of objects that should bind to the property provider in search of a localization source.
		/// </summary>
		/// <param name="propertyProviders">The property providers.</param>
		void SetPropertyProviders(params object[] propertyProviders);
	}

	/// <summary>
	/// Provides localization for typed values.
	/// </summary>
	/// <typeparam name="T">The type of the values this instance provides.</typeparam>
	public interface ILocalization<T> : ILocalization {
		/// <summary>
		/// Returns the value for the given typed object.
		/// </summary>
		/// <param name="value">The value.</param>
		/// <returns>The optionally localized value for the input.</returns>
		string GetValue(T value);
	}
}
