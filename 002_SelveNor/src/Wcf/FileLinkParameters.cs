using System.Runtime.Serialization;

namespace SelveNor.Wcf
{
    /// <summary>
    /// Contains the optional parameters applicable to a file link.
    /// </summary>
    [DataContract]
    [SerializablePortable]
    public struct FileLinkParameters : System.IEquatable<FileLinkParameters>
    {
        /// <summary>
        /// A value indicating the recipient of the file and if a download receipt should be send to the sender.
        /// </summary>
        /// <value>A value indicating the recipient</value>
        [DataMember]
        public bool? RequestDownloadReceipt { get; set; }

        /// <summary>
        /// A value indicating the recipient of the file and if the recipient need to provide the email before they can download the file.
        /// </summary>
        /// <value>A value indicating the recipient</value>
        [DataMember]
        public bool? RequireAuthentication { get; set; }

        /// <summary>
        /// A passwordused to protect the download.
        /// </summary>
        /// <value>The password.</value>
        [DataMember]
        public string Password { get; set; }

        /// <summary>
        /// Determines if the objects are equal.
        /// </summary>
        /// <param name="obj">The other FileLinkParameters to compare with.</param>
        /// <returns>True if they are equal otherwise false.</returns>
        public override bool Equals(object obj)
        {
            // Only a boxed FileLinkParameters can match; null and other types give false.
            return obj is FileLinkParameters && Equals((FileLinkParameters)obj);
        }

        /// <summary>
        /// Three distinct codes keep null, true and false apart: null 0, true 1, false 2.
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
        /// Gets a value indicating the computed hash for this <see cref="FileLinkParameters"/>.
        /// </summary>
        /// <value>The computed hash for this <see cref="FileLinkParameters"/>.</value>
        public override int GetHashCode()
        {
            // Operator precedence gives (receipt * 3 + auth) ^ password hash; e.g. receipt true
            // and auth false give 5 before the XOR. String hash codes vary between process runs,
            // so this value must not be stored.
            return GetCode(RequestDownloadReceipt) * 3 + GetCode(RequireAuthentication) ^
                   ((Password ?? string.Empty).GetHashCode());
        }

        /// <summary>
        /// Determines if the specified object is equal to the other <see cref="FileLinkParameters"/>.
        /// </summary>
        /// <param name="other">The other object to compare with.</param>
        /// <returns>True if equal otherwise false</returns>
        public bool Equals(FileLinkParameters other)
        {
            return RequestDownloadReceipt == other.RequestDownloadReceipt &&
                   RequireAuthentication == other.RequireAuthentication &&
                   string.Equals(Password, other.Password);
        }

        /// <summary>
        /// Determines if the objects are equal.
        /// </summary>
        /// <param name="value1">The first value to compare.</param>
        /// <param name="value2">The second value to compare.</param>
        /// <returns>True if they are equal otherwise false.</returns>
        public static bool operator ==(FileLinkParameters value1, FileLinkParameters value2)
        {
            // Structs are never null, so the operators simply delegate to Equals.
            return value1.Equals(value2);
        }

        /// <summary>
        /// Determines if the objects are not equal.
        /// </summary>
        /// <param name="value1">The first value to compare.</param>
        /// <param name="value2">The second value to compare.</param>
        /// <returns>True if they are not equal otherwise false.</returns>
        public static bool operator !=(FileLinkParameters value1, FileLinkParameters value2)
        {
            return !value1.Equals(value2);
        }
    }
}
