namespace SelveNor.Localization
{
    /// <summary>
    /// Handles localization.
    /// </summary>
    public interface ILocalization
    {
        /// <summary>
        /// Gets the string for a resource in the current culture with the specified resource name.
        /// </summary>
        /// <param name="propertyName">Name of the property resource.</param>
        /// <returns>The string value of the resource.</returns>
        string GetString(string propertyName);

        /// <summary>
        /// Gets the object for a resource in the current culture with the specified resource name.
        /// </summary>
        /// <param name="propertyName">Name of the property resource.</param>
        /// <returns>An object value of the resource.</returns>
        object GetObject(string propertyName);

        /// <summary>
        /// Sets the resource for the properties of the specified target object or that are   
        /// associated with the specified extender. if it is supported by the implemetation.
        /// </summary>
        /// <param name="propertyProvider">The object that provides the properties.</param>
        /// <param name="objectName">The name of the object.</param>
        /// <returns>True if member is known and localizable; others wise false.</returns>
        bool ApplyResources(object propertyProvider, string objectName);

        /// <summary>
        /// Sets the resources of a given text for the specified target object 
        /// or that are associated with the specified extender.
        /// </summary>
        /// <param name="propertyProvider">The object that provides the properties.</param>
        /// <param name="objectName">The name of the object.</param>
        /// <param name="text">The resource key.</param>
        /// <returns>True if member is known and localizable; others wise false.</returns>
        bool ApplyResources(object propertyProvider, string objectName, string text);

        /// <summary>
        /// Sets the resource filter.
        /// </summary>
        /// <param name="brandingFilter">The branding filter to use.</param>
        void SetFilter(IBrandingFilter brandingFilter);

        /// <summary>
        /// Sets the property providers.
        /// </summary>
        /// <param name="propertyProviders">A number of property providers.</param>
        void SetPropertyProviders(params object[] propertyProviders);
    }

    /// <summary>
    /// Handles localization for a specific implementation.
    /// </summary>
    /// <typeparam name="T">The implementation.</typeparam>
    public interface ILocalization<T> : ILocalization
    {
        /// <summary>
        /// Gets the values of the specified value.
        /// </summary>
        /// <param name="value">Id of the caption resource.</param>
        /// <returns>The string value of the resource.</returns>
        string GetValue(T value);
    }
}
