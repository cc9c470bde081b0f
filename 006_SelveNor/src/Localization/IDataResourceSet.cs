using System.Collections.Generic;

namespace SelveNor.Localization {
	/// <summary>
	/// Provides a simple interface for accessing the contents of the resource set.
	/// </summary>
	public interface IDataResourceSet {
		/// <summary>
		/// Provides access to all values cached in the current resource set.
		/// </summary>
		IEnumerable<KeyValuePair<string, object>> AllCachedValues { get; }
		/// <summary>
		/// Obtains a resource property by name.
		/// </summary>
		/// <param name="propertyName">Name of the resource.</param>
		/// <returns>The value stored.</returns>
		object GetValue(string propertyName);
	}
}
