using System.Collections.Generic;

namespace SelveNor
{
    /// <summary>
    /// A data resource set providing values bound to property names.
    /// </summary>
    public interface IDataResourceSet
    {
        /// <summary>
        /// Gets a collection with all cached values or resources.
        /// </summary>
        /// <value>All cached values.</value>
        IEnumerable<KeyValuePair<string, object>> AllCachedValues { get; }

        /// <summary>
        /// Gets the value cached or resource bound to the given property name.
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        /// <returns></returns>
        object GetValue(string propertyName);
    }
}
