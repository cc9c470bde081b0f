/*
 * Serializable upload options for expiry date, download limit, security, privacy and recipient
 * notification, convertible to SendMessageOptions.
 */
using System;
using System.Runtime.Serialization;

namespace SelveNor.Wcf
{
    [DataContract]
    public struct UploadOptions
    {
        [DataMember]
        public DateTime ExpiresAt { get; set; }

        [DataMember]
        public int ExpiresAfterDownloads { get; set; }

        [DataMember]
        public SecureOption SecureOptions { get; set; }

        [DataMember]
        public bool PrivateMessage { get; set; }

        [DataMember]
        public NotifyRecipientMode NotifyRecipientMode { get; set; }

        /// <summary>
        /// Copies all five values one to one; only the names differ, with SecureOptions becoming
        /// SecureOption and NotifyRecipientMode becoming NotifyRecipients.
        /// </summary>
        public SendMessageOptions ToSendMessageOptions()
        {
            return new SendMessageOptions
            {
                ExpiresAt = ExpiresAt,
                SecureOption = SecureOptions,
                NotifyRecipients = NotifyRecipientMode,
                ExpiresAfterDownloads = ExpiresAfterDownloads,
                PrivateMessage = PrivateMessage
            };
        }
    }
}
