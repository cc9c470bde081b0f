using System;
using System.Runtime.Serialization;

namespace SelveNor
{
    /// <summary>
    /// Data which can be used to resend a file.
    /// </summary>
    [DataContract]
    [SerializablePortable]
    public struct ResendFileInfo
    {
        /// <summary>
        /// Gets or sets the alias.
        /// </summary>
        /// <value>
        /// The alias to replace original file with.
        /// </value>
        /// <remarks>
        /// Should be null to use the original filename.
        /// </remarks>
        [DataMember]
        public string Alias { get; set; }

        /// <summary>
        /// Gets or sets the attachment id.
        /// </summary>
        /// <value>
        /// The id on the file to resend.
        /// </value>
        [DataMember(Name = "AttachmentID")]
        public string AttachmentId { get; set; }

        /// <summary>
        /// Gets or sets the file created at.
        /// </summary>
        /// <value>
        /// The created at.
        /// </value>
        /// <remarks>
        /// Used to mark safe resend.
        /// </remarks>
        [DataMember]
        public DateTime? CreatedAt { get; set; }

        /// <summary>
        /// Gets or sets the size of the actual file on disk.
        /// </summary>
        /// <value>
        /// The size of the file.
        /// </value>
        /// <remarks>
        /// Used to mark safe resend.
        /// </remarks>
        [DataMember]
        public long FileSize { get; set; }

        /// <summary>
        /// Gets or sets the SHA1 hash of the actual file on disk.
        /// </summary>
        /// <value>
        /// The SHA1 hash.
        /// </value>
        [DataMember]
        public byte[] Sha1Hash { get; set; }

        /// <summary>
        /// Gets a value indicating whether this instance is empty.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is empty; otherwise, <c>false</c>.
        /// </value>
        public bool IsEmpty
        {
            get
            {
                // Only FileSize and AttachmentId are tested: a zero size or a missing attachment
                // id makes the entry empty, so a default instance is always empty. CreatedAt and
                // Sha1Hash play no part.
                return this.FileSize == 0 || string.IsNullOrEmpty(this.AttachmentId);
            }
        }
    }
}
