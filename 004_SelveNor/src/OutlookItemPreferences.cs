using System.Globalization;

namespace SelveNor
{
    /// <summary>
    /// The add-in's options for one mail item (stored on the item by
    /// OutlookItemPreferencesSerializerWithPropertyAccessor): link security, private message, auto-upload,
    /// link expiry and the sender alias.
    /// </summary>
    internal class OutlookItemPreferences
    {
        public SecureOption SelectedSecureOption { get; set; }

        /// <summary>
        /// True when links may be opened by anyone without signing in (the require-authentication box unticked).
        /// </summary>
        public bool SelectedAnyone { get; set; }

        public bool PrivateMessageMode { get; set; }

        /// <summary>
        /// Null follows the settings; true or false overrides them for this item.
        /// </summary>
        public bool? AutoUploadAll { get; set; }

        public int ExpiresAfterDays { get; set; }

        public int ExpiresAfterDownloads { get; set; }

        public string Sender { get; set; }

        public bool Activated { get; set; }

        public OutlookItemPreferences Clone()
        {
            return (OutlookItemPreferences)MemberwiseClone();
        }

        /// <summary>
        /// The option the upload uses: Anyone while the item is not private and authentication is not
        /// required, else the option picked in the security selector.
        /// </summary>
        public SecureOption ResolveSelectedSecureOption()
        {
            return SelectedAnyone && !PrivateMessageMode ? SecureOption.Anyone : SelectedSecureOption;
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture,
                "SecureOption={0}, Anyone={1}, Private={2}, AutoUploadAll={3}, ExpiresAfterDays={4}, ExpiresAfterDownloads={5}, Sender={6}, Activated={7}",
                SelectedSecureOption, SelectedAnyone, PrivateMessageMode, AutoUploadAll, ExpiresAfterDays,
                ExpiresAfterDownloads, Sender, Activated);
        }
    }
}
