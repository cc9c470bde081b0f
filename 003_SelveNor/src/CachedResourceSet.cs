using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SelveNor
{
    /// <summary>
    /// A chaching data resource set. Can filled with multiple property titles and be used
    /// with templates using these resources for replacement purpose. SetValue supports updating
    /// the property values.
    /// </summary>
    public class CachedResourceSet : IDataResourceSet, ICloneable
    {
        /// <summary>
        /// Keys use the default ordinal, case-sensitive comparer, and a null property name throws
        /// ArgumentNullException in every lookup.
        /// </summary>
        private readonly Dictionary<string, object> cachedValues;

        /// <summary>
        /// Gets a collection with all the cached values.
        /// </summary>
        /// <value>All cached values.</value>
        public IEnumerable<KeyValuePair<string, object>> AllCachedValues
        {
            // Returns the live dictionary, not a snapshot, so calling SetValue, Import or Clear
            // while enumerating throws InvalidOperationException.
            get { return cachedValues; }
        }

        /// <summary>
        /// Gets the value cached for the given property name.
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        /// <returns></returns>
        public object GetValue(string propertyName)
        {
            // Null is returned both for a missing name and for a name stored with a null value;
            // use Contains to tell them apart.
            if (!Contains(propertyName))
            {
                return null;
            }

            return cachedValues[propertyName];
        }
        
        /// <summary>
        /// Updates the cached value for a property.
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        /// <param name="value">The new value.</param>
        public void SetValue(string propertyName, object value)
        {
            // Adds or overwrites; storing null still makes Contains return true.
            cachedValues[propertyName] = value;
        }

        /// <summary>
        /// Clears all the cached values.
        /// </summary>
        public void Clear()
        {
            cachedValues.Clear();
        }

        /// <summary>
        /// Indicates whether this instance contains a value for the given property name.
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        /// <returns>
        /// True if the instance contains a value for the propery; otherwise false.
        /// </returns>
        public bool Contains(string propertyName)
        {
            return cachedValues.ContainsKey(propertyName);
        }

        /// <summary>
        /// Creates a new instance of a CachedResourceSet.
        /// </summary>
        public CachedResourceSet()
        {
            cachedValues = new Dictionary<string, object>();
        }

        /// <summary>
        /// Copy constructor.
        /// </summary>
        /// <param name="parent">The parent.</param>
        private CachedResourceSet(CachedResourceSet parent)
        {
            // Shallow copy: the dictionary is new but the value objects are shared with the
            // parent.
            cachedValues = new Dictionary<string, object>(parent.cachedValues);
        }

        /// <summary>
        /// Clones the current resource set with all cached values.
        /// </summary>
        /// <returns>
        /// A new object that is a copy of this instance.
        /// </returns>
        public object Clone()
        {
            return new CachedResourceSet(this);
        }

        /// <summary>
        /// Copies all non-empty values from the given resource set into this instance.
        /// Existing values are overridden with the values from the new resource set
        /// unless the value is NULL.
        /// </summary>
        /// <param name="overrideWith">The override with.</param>
        public void Import(CachedResourceSet overrideWith)
        {
            foreach (KeyValuePair<string, object> kvp in overrideWith.cachedValues)
            {
                // Null values are skipped so they never erase an existing value, and a name
                // holding only null in the source is not added here.
                if (kvp.Value != null)
                {
                    cachedValues[kvp.Key] = kvp.Value;
                }
            }
        }

        /// <summary>
        /// Returns true if there are no cached key-value pairs.
        /// </summary>
        public bool IsEmpty
        {
            get { return !cachedValues.Any(); }
        }

        /// <summary>
        /// Returns a <see cref="String"/> that represents the current <see cref="Object"/>.
        /// </summary>
        /// <returns>
        /// A <see cref="String"/> that represents the current <see cref="Object"/>.
        /// </returns>
        public override string ToString()
        {
            // Entries are joined in dictionary order, with null written as empty, e.g. a=1 and
            // b=null give "a=1;b=". The invariant culture keeps numbers such as 1.5 as "1.5".
            return string.Join(";", cachedValues.Select(kp => string.Format(CultureInfo.InvariantCulture, "{0}={1}", kp.Key, kp.Value)));
        }
    }
}
