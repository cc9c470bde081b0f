using System;

namespace SelveNor
{
    /// <summary>
    /// File creation options containing:
    ///    <list type="1,2,3,4">
    ///      <item>File expiry date</item>
    ///      <item>Maximum number of downloads</item>
    ///      <item>Access permissions</item>
    ///    </list>
    /// </summary>
    public struct SendMessageOptions
    {
        /// <summary>
        /// Expiration timeout (Never is the default value)
        /// </summary>
        /// <remarks>
        /// If this value is specified it should have into account the server policy because in
        /// case value will be above allowed server side will reduce it.
        /// </remarks>
        public DateTime? ExpiresAt { get; set; }

        /// <summary>
        /// Maximum download count (Unlimited is the default value)
        /// </summary>
        /// <remarks>
        /// If this value is specified it should have into account the server policy because in
        /// case value will be above allowed server side will reduce it.
        /// </remarks>
        public int ExpiresAfterDownloads { get; set; }

        /// <summary>
        /// Access permission, by default same permissions that server has as default will be used.
        /// </summary>
        /// <remarks>
        /// If this value is specified it should have into account the server policy because in
        /// case value will be more restrictive server side will filter values to be less restrictive.</remarks>
        public SecureOption? SecureOption { get; set; }

        /// <summary>
        /// Defines if notification shall be sent to recipients or not, by default server policy will be used to determine notification.
        /// </summary>
        /// <remarks>
        /// If this value is specified it should have into account the server policy because in
        /// case value will be more restrictive server side will filter values to be less restrictive.
        /// </remarks>
        public NotifyRecipientMode NotifyRecipients { get; set; }

        /// <summary>
        /// Default value is False. Speicfy if link is listed in UI.
        /// </summary>
        public bool PrivateMessage { get; set; }
    }
}
