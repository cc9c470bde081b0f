using System.Runtime.Serialization;
using System;

namespace SelveNor.Wcf
{
    /// <summary>
    /// The parameters to pass when creating a link for a single file.
    /// </summary>
    [SerializablePortable]
    public class CreateFileLinkParameters
    {
        /// <summary>
        /// Gets or sets the attachment id.
        /// </summary>
        /// <value>
        /// The attachment id of the file to create a file link for.
        /// </value>
        [DataMember]
        public string AttachmentId { get; set; }

        /// <summary>
        /// Gets or sets the expiration.
        /// </summary>
        /// <value>
        /// The expiration of the file link created. 
        /// </value>
        [DataMember]
        public DateTime Expiration { get; set; }

        /// <summary>
        /// Gets or sets the file link parameters.
        /// </summary>
        /// <value>
        /// The parameters used for sending the file link.
        /// </value>
        [DataMember]
        public FileLinkParameters FileLinkParameters { get; set; }
    }
}
