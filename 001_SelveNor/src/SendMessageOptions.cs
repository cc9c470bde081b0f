using System;

namespace SelveNor
{
    /// <summary>
    /// Class to tell SelveNor.Core how messages are to be sent
    /// </summary>
    public struct SendMessageOptions
    {
        /// <summary>
        /// Auto expire attachment after a specified number of downloads (recipient only, sender has an unlimited amount of downloads)
        /// </summary>
        public int ExpiresAfterDownloads { get; set; }
        /// <summary>
        /// Expiration date for attachment (overrides the value in ExpiresAfterDownloads if present)
        /// </summary>
        public DateTime? ExpiresAt { get; set; }
        /// <summary>
        /// Which security mode to use for the recipient to send back confirmation mails
        /// </summary>
        public SecureOption? SecureOption { get; set; }
        /// <summary>
        /// Notifies recipients by mail of attachment
        /// </summary>
        public NotifyRecipientMode NotifyRecipients { get; set; }
        /// <summary>
        /// Deletes attachment data when there are no more signatures on message
        /// </summary>
        public bool PrivateMessage { get; set; }
    }
}
