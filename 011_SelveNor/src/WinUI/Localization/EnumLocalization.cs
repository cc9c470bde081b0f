using System;

namespace SelveNor.WinUI.Localization
{
    /// <summary>
    /// An implementation of localization for an Enum.
    /// </summary>
    /// <typeparam name="T">The type of enum to provide a localization implementation for.</typeparam>
    public sealed class EnumLocalization<T> : ILocalization<T> where
        T : struct
    {
        /// <summary>
        /// Enum localizations hold no control resources, so applying them always reports failure.
        /// </summary>
        public bool ApplyResources(object value, string objectName)
        {
            return false;
        }

        public bool ApplyResources(object value, string objectName, string text)
        {
            return false;
        }

        /// <summary>
        /// Specifies a converter that is able to localize the indicated enumeration type.
        /// </summary>
        /// <param name="converter"></param>
        public EnumLocalization(Converter<T, string> converter)
        {
            // Null is rejected here, which is why the registration turns a null converter into a
            // null localization instead.
            if (converter == null) throw new ArgumentNullException("converter");
            _converter = converter;
        }

        public string GetValue(T value)
        {
            return _converter(value);
        }

        /// <summary>
        /// A converter provided by the caller used to transform the value from an enum value if it is a known value within this type of object's context (and return <c>null</c> if it is not).
        /// </summary>
        private readonly Converter<T, string> _converter;

        public void SetPropertyProviders(object[] propertyProviders)
        {
        }

        /// <summary>
        /// Branding is ignored here; the converter's output is returned unfiltered.
        /// </summary>
        public void SetFilter(IBrandingFilter filter)
        {
        }
        public object GetObject(string propertyName)
        {
            return GetString(propertyName);
        }

        public string GetString(string propertyName)
        {
            T result;
            // Accepts member names and numeric strings, case-sensitively; an unparsable key yields
            // null.
            return !Enum.TryParse(propertyName, out result) ? null : GetValue(result);
        }
    }
}
