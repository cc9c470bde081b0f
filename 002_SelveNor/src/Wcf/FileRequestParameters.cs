using System;
using System.Runtime.Serialization;

namespace SelveNor.Wcf
{
    /// <summary>
    /// Structure used to return parameters passed to <see cref="IFileManagement"/> to create virtual upload folders.
    /// </summary>
    [DataContract]
    [SerializablePortable]
    public struct FileRequestParameters : IEquatable<FileRequestParameters>
    {
        /// <summary>
        /// The recipient to apply on the file.
        /// </summary>
        /// <value>
        /// The recipient of the file.
        /// </value>
        [DataMember]
        public string Recipient { get; set; }

        /// <summary>
        /// The subject to apply to the file. 
        /// </summary>
        /// <value>
        /// The subject send to the files recipient.
        /// </value>
        [DataMember]
        public string Subject { get; set; }

        /// <summary>
        /// The mesage to apply to the file.
        /// </summary>
        /// <value>
        /// A message send to the recipient of the file.
        /// </value>
        [DataMember]
        public string Message { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether files should be uploaded with Email. 
        /// </summary>
        /// <value>
        /// <c>true</c> if email should be sent to the recipient; otherwise, <c>false</c>.
        /// </value>
        [DataMember]
        public bool SendEmail { get; set; }

        /// <summary>
        /// The expire of the file it can be null.
        /// </summary>
        /// <value>
        /// A date to expire the upload files at. 
        /// </value>
        [DataMember]
        public DateTime? ExpiresAt { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether files can be downloaded multiple time.
        /// </summary>
        [DataMember]
        public bool? Multiuse { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to bcc the sender.
        /// </summary>
        [DataMember]
        public bool? BccMyself { get; set; }

        /// <summary>
        /// Determines if the objects are equal.
        /// </summary>
        /// <param name="obj">The other FileRequestParameters to compare with.</param>
        /// <returns>True if they are equal otherwise false.</returns>
        public override bool Equals(object obj)
        {
            // Only a boxed FileRequestParameters can match; null and other types give false.
            return obj is FileRequestParameters && Equals((FileRequestParameters)obj);
        }

        /// <summary>
        /// SendEmail and Multiuse bind here: a plain bool converts to bool?, and a non-generic
        /// overload wins over GetCode&lt;T&gt;.
        /// </summary>
        private static int GetCode(bool? value)
        {
            if (!value.HasValue)
            {
                return 0;
            }
            return value.Value ? 1 : 2;
        }

        /// <summary>
        /// Null strings hash to 0, like null flags above.
        /// </summary>
        private static int GetCode(string value)
        {
            return value == null ? 0 : value.GetHashCode();
        }

        /// <summary>
        /// Used for ExpiresAt; null hashes to 0.
        /// </summary>
        private static int GetCode<T>(T? value) where T : struct
        {
            return value == null ? 0 : value.Value.GetHashCode();
        }

        /// <summary>
        /// Gets a value indicating the computed hash for this <see cref="FileRequestParameters"/>.
        /// </summary>
        /// <value>The computed hash for this <see cref="FileRequestParameters"/>.</value>
        public override int GetHashCode()
        {
            // Precedence gives (SendEmail * 9 + Multiuse * 3 + BccMyself) ^ the other codes. The
            // first part is unique per flag combination, e.g. SendEmail true, Multiuse null,
            // BccMyself false gives 9 + 0 + 2 = 11. String hashes vary per process, so the result
            // must not be persisted.
            return GetCode(SendEmail) * (3 * 3) + GetCode(Multiuse) * 3 + GetCode(BccMyself) ^
                GetCode(Recipient) ^
                GetCode(Subject) ^
                GetCode(Message) ^
                GetCode(ExpiresAt);
        }

        /// <summary>
        /// Determines if the specified object is equal to the other <see cref="FileRequestParameters"/>.
        /// </summary>
        /// <param name="other">The other object to compare with.</param>
        /// <returns>True if equal otherwise false</returns>
        public bool Equals(FileRequestParameters other)
        {
            // All seven fields take part, matching GetHashCode; strings compare ordinally, and
            // null differs from empty.
            return BccMyself == other.BccMyself &&
                ExpiresAt == other.ExpiresAt &&
                Message == other.Message &&
                Multiuse == other.Multiuse &&
                Recipient == other.Recipient &&
                SendEmail == other.SendEmail &&
                Subject == other.Subject;
        }

        /// <summary>
        /// Determines if the objects are equal.
        /// </summary>
        /// <param name="value1">The first value to compare.</param>
        /// <param name="value2">The second value to compare.</param>
        /// <returns>True if they are equal otherwise false.</returns>
        public static bool operator ==(FileRequestParameters value1, FileRequestParameters value2)
        {
            return value1.Equals(value2);
        }

        /// <summary>
        /// Determines if the objects are not equal.
        /// </summary>
        /// <param name="value1">The first value to compare.</param>
        /// <param name="value2">The second value to compare.</param>
        /// <returns>True if they are not equal otherwise false.</returns>
        public static bool operator !=(FileRequestParameters value1, FileRequestParameters value2)
        {
            return !value1.Equals(value2);
        }
    }
}
