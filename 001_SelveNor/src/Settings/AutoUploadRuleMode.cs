using System.Xml.Serialization;

namespace SelveNor.Settings
{
    /// <summary>
    /// Describes values for the rule about cases of automatic upload attachments to the server.
    /// </summary>
    /// <remarks>
    /// Fields codes defined to match server protocol codes.
    /// </remarks>
    public enum AutoUploadRuleMode
    {
        /// <summary>
        /// Automatically uploading of BIG attachments is not enabled.
        /// </summary>
        [XmlEnum]
        None = 0,

        /// <summary>
        /// Automatic backgrounds upload for big attachments of the email message
        /// is starts as send operation invoked through selecting of “No recipients” value.
        /// </summary>
        [XmlEnum]
        AutoUploadWhenNoRecipients = 1,

        /// <summary>
        ///  Automatic background upload for big attachments of the email message
        /// is starts as send operation invoked if valid recipients
        /// are present and theirs count are greater than min recipients count value.
        /// </summary>
        [XmlEnum]
        RequireAtLeastOneValidRecipient = 2,
        // Names the other parts use for these values
        Size = None,
        AllowAlways = AutoUploadWhenNoRecipients,
        DisableAlways = RequireAtLeastOneValidRecipient,
    }
}
