using System;
using System.Collections.Generic;

namespace SelveNor.WinUI.Localization
{
    /// <summary>
    /// A Localization that utilizes several internally-managed localization instances, each having a different priority. The first non-null value is returned.
    /// </summary>
    public class AggregateLocalization<T> : AggregateLocalization, ILocalization<T>
    {
        /// <summary>
        /// An item to check before <see cref="_mainLocalization" /> takes effect in checking for localized values.
        /// </summary>
        private readonly ILocalization _checkBefore;

        /// <summary>
        /// An item to check after <see cref="_mainLocalization" />/<see cref="_checkBefore" /> fails to resolve a localized value.
        /// </summary>
        private readonly ILocalization _checkAfter;

        /// <summary>
        /// The ILocalization&lt;T&gt; to use the GetValue method of to get the localized value.
        /// </summary>
        private readonly ILocalization<T> _mainLocalization;

        /// <summary>
        /// Any of the three sources may be null; GetValue skips a null source, and the key factory
        /// defaults to the value's ToString().
        /// </summary>
        public AggregateLocalization(
            ILocalization checkBefore,
            ILocalization<T> mainLocalization,
            ILocalization checkAfter)
        {
            _checkBefore = checkBefore;
            _checkAfter = checkAfter;
            _mainLocalization = mainLocalization;
            StringKeyFactory = DefaultStringKeyFactory;
        }

        /// <summary>
        /// Gets or sets the method to use to get the string key associated with each individual <see cref="T" /> value, if necessary.
        /// </summary>
        public Func<T, string> StringKeyFactory { get; set; }

        private static string DefaultStringKeyFactory(T value)
        {
            // A null value yields a null key, so the string-keyed sources are skipped and only the
            // main localization is asked.
            return value == null ? null : value.ToString();
        }

        /// <summary>
        /// Gets the localized representation of the supplied value.
        /// </summary>
        /// <param name="value">The value to get this localized instance's representation of.</param>
        /// <returns>Returns null if the supplied value cannot be localized. Otherwise, the localized representation of the supplied value is returned.</returns>
        public string GetValue(T value)
        {
            // The key is computed at most once: lazily, only when a string-keyed source exists,
            // and reused by the after-check.
            string propertyName = null;
            var propertyNameComputed = false;

            if (_checkBefore != null)
            {
                propertyName = StringKeyFactory(value);
                propertyNameComputed = true;

                if (propertyName != null)
                {
                    var result = _checkBefore.GetString(propertyName);
                    // A null result falls through to the next source; an empty string is a hit and
                    // ends the search.
                    if (result != null) return result;
                }
            }

            if (_mainLocalization != null)
            {
                var result = _mainLocalization.GetValue(value);
                if (result != null) return result;
            }

            if (_checkAfter != null)
            {
                if (!propertyNameComputed) propertyName = StringKeyFactory(value);
                // The after-check's result is returned as is, so a null from it becomes the
                // overall null.
                if (propertyName != null) return _checkAfter.GetString(propertyName);
            }

            return null;
        }

        /// <summary>
        /// Null sources are yielded too, in priority order before, main, after.
        /// </summary>
        protected override IEnumerable<ILocalization> AllElementsInner
        {
            get
            {
                yield return _checkBefore;
                yield return _mainLocalization;
                yield return _checkAfter;
            }
        }
    }
}
