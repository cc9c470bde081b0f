/*
 * Stores resource values in a string-keyed dictionary that callers fill with SetValue and read
 * with GetValue or by enumerating AllCachedValues. Clone copies the entries into a new, separate
 * dictionary, but the value objects themselves are shared between the two sets. Import merges
 * another set into this one, and only the other set's non-null values overwrite entries here.
 * GetValue gives null for a missing key, so a missing key and a key stored with a null value look
 * the same to callers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;

namespace SelveNor.Localization {
    /// <summary>
    /// Holds cached resources for faster lookup of resource.
    /// </summary>
    public class CachedResourceSet : IDataResourceSet {
        /// <summary>
        /// Uses the default string comparer, so keys are case-sensitive; values may be null.
        /// </summary>
        private readonly Dictionary<string, object> cachedValues;

        public IEnumerable<KeyValuePair<string, object>> AllCachedValues {
            get {
                return cachedValues;
            }
        }

        /// <summary>
        /// The Contains check comes first so that a missing key returns null instead of throwing
        /// KeyNotFoundException.
        /// </summary>
        public object GetValue(String propertyName) {
            if (!Contains(propertyName)) {
                return null;
            }

            return cachedValues[propertyName];
        }

        /// <summary>
        /// Adds the key or replaces the value already stored under it.
        /// </summary>
        public void SetValue(string propertyName, object value) {
            cachedValues[propertyName] = value;
        }

        public void Clear() {
            cachedValues.Clear();
        }

        public bool Contains(string propertyName) {
            return cachedValues.ContainsKey(propertyName);
        }

        public CachedResourceSet() {
            cachedValues = new Dictionary<string, object>();
        }

        /// <summary>
        /// Copies the parent's entries into a new dictionary, so later adds or removes on either
        /// set don't affect the other.
        /// </summary>
        private CachedResourceSet(CachedResourceSet parent) {
            cachedValues = new Dictionary<string, object>(parent.cachedValues);
        }

        public CachedResourceSet Clone() {
            return new CachedResourceSet(this);
        }

        /// <summary>
        /// Example: this set holds A=1 and the other holds A=null, B=2; after Import this set holds
        /// A=1, B=2, because a null value in the other set can't blank or remove an entry.
        /// </summary>
        public void Import(CachedResourceSet overrideWith) {

            if (null == overrideWith) {
                throw new ArgumentNullException("overrideWith");
            }

            foreach (var kp in overrideWith.cachedValues) {

                if (null != kp.Value) {
                    cachedValues[kp.Key] = kp.Value;
                }

            }
        }

        public bool IsEmpty {
            get { return !cachedValues.Any(); }
        }

        public override String ToString() {
            // Example: entries A=1 and B=2 give "A=1;B=2"; a null value formats as an empty
            // string.
            return String.Join(";", cachedValues.Select(kp => String.Format(CultureInfo.InvariantCulture, "{0}={1}", kp.Key, kp.Value)));
        }
    }
}
