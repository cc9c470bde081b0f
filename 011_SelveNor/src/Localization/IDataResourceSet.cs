using System.Collections.Generic;

namespace SelveNor.Localization
{
    /// <summary>
    /// Defines additional properties for a <see cref="System.Resources.IResourceSet"/>.
    /// </summary>
    public interface IDataResourceSet
    {
        /// <summary>
        /// Returns all cached resource values from the reader.
        /// </summary>
        /// <value>All cached resource values from the reader.</value>
        IEnumerable<KeyValuePair<string, object>> AllCachedValues { get; }

        /// <summary>
        /// Gets the value of the specified resource name.
        /// </summary>
        /// <param name="propertyName">Name of the string resource.</param>
        /// <returns>The String value of the resource.</returns>
        object GetValue(string propertyName);
    }
}
