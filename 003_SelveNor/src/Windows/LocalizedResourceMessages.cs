/*
 * Supplies resource messages by first asking a localization lookup for the property name and, when
 * that gives null or empty, falling back to a second message source whose text goes through a
 * branding filter.
 */
using System;
using SelveNor.Localization;

namespace SelveNor.Windows
{
    class LocalizedResourceMessages : IResourceMessages
    {
        private readonly ILocalization _lookup;
        private readonly IResourceMessages _fallback;
        private readonly IBrandingFilter _branding;
        #region IResourceMessages Members

        public Type ResourceType => _fallback.ResourceType;

        public string this[string propertyName]
        {
            get
            {
                string value = _lookup.GetString(propertyName);
                if(!string.IsNullOrEmpty(value))return value;

                // Only fallback text is branded; strings found by the lookup are returned
                // unchanged.
                return _branding.ReplaceBrandingInformation(_fallback[propertyName]);
            }
        }

        #endregion

        public LocalizedResourceMessages(ILocalization lookup, IResourceMessages fallback, IBrandingFilter branding)
        {
            _lookup = lookup;
            _fallback = fallback;
            _branding = branding;
        }
    }
}
