using System.Xml.Serialization;

namespace SelveNor.Settings
{
    /// <summary>
    /// Caption for UploadMessageBody
    /// </summary>
    public enum UploadMessageBodyMode
    {
        // these are ordered for ui display
        // Do NOT reorder these items, index used for UI 
        AttemptHtml,
        /// <summary>
        /// Stored by position, so a new mode goes after NoText; inserting one earlier shifts every
        /// saved index.
        /// </summary>
        DisableHtml,
        NoText
    }

    /// <summary>
    /// Defines available commands in the ribbon ui. 
    /// Used in code for optimizing command/item to javascript ui to xml settings item injection. 
    /// </summary>
    public enum JaldeTroRibbonCommand
    {
        // Do NOT change these values, referred by xml
        [XmlEnum]
        AttachFile,
        /// <summary>
        /// XmlEnum with no name serializes the member name itself, so renaming a command breaks
        /// existing xml settings.
        /// </summary>
        [XmlEnum]
        AttachFolder,
        [XmlEnum]
        AttachAll,
        [XmlEnum]
        SecureSend,
        [XmlEnum]
        Resend,
        [XmlEnum]
        FileRequest,
        [XmlEnum]
        Options
    }

    public enum ServerFeature
    {
        /// <summary>
        /// Members have implicit values in declaration order, so insert new features only at the
        /// end.
        /// </summary>
        UniformUploadUrl,
        FileDrop,
        RequireChunks
    }

    public enum CheckCredentialsLevel
    {
        UriOnly,
        UriAndKey
    }

    /// <summary>
    /// Settings for file-request parameters for replies (when complete)
    /// </summary>
    public enum FileRequestCcRecipientsMode
    {
        // Do not change these values, they match the (old) xsd definition
        [XmlEnum]
        Default, // no default-action defined
        /// <summary>
        /// Serialized by name through XmlEnum, so the member names must stay as the xsd spells
        /// them.
        /// </summary>
        [XmlEnum]
        Warn, // Warning and (asks) if you want to proceed, defaults to YES
        [XmlEnum]
        Silent, // Drops silently, adds recipients to cc property
        [XmlEnum]
        Error
        // Stop! in your tracks, refuse to proceed, no sending (saves draft). Do not change
    }

    public enum AutoUploadWhenSendEmail
    {
        // Do not change these values, they match the (old) xsd definition
        [XmlEnum]
        NoAction, // no default-action defined
        /// <summary>
        /// Member names are the xml values; keep them unchanged to stay compatible with stored
        /// settings.
        /// </summary>
        [XmlEnum]
        AllowDisplayForm, // continue through normal process of send, and show upload/compose form
        [XmlEnum]
        AllowAutoUpload
        // continue through normal process of send, and upload (if required), sends message that holds a proper url or copys url to body
    }

    public enum AutoUploadRuleMode
    {
        // Do not change these values, they match the (old) xsd definition
        [XmlEnum]
        None,
        /// <summary>
        /// Names are written to xml as they stand, so renaming one drops the stored rule on load.
        /// </summary>
        [XmlEnum]
        AutoUploadWhenNoRecipients,
        [XmlEnum]
        RequireAtLeastOneValidRecipient
    }

    /// <summary>
    /// Defines allowed locations for text
    /// </summary>
    public enum InjectTextPosition
    {
        // Do not change these values, they match the (old) xsd definition
        [XmlEnum]
        EndOfBody,
        /// <summary>
        /// The xml value is the member name, so positions must keep their exact spelling.
        /// </summary>
        [XmlEnum]
        StartOfBody,
        [XmlEnum]
        AfterSignature,
        [XmlEnum]
        BeforeSignature
    }

    public enum PrivateMessageMode
    {
        // Do not change these values, they match the (old) xsd definition
        [XmlEnum]
        Default,
        /// <summary>
        /// Renaming a member changes its xml value and breaks settings saved with the old name.
        /// </summary>
        [XmlEnum]
        UseServer,
        [XmlEnum]
        UsePdfIgnoreInlineAttachments,
        [XmlEnum]
        UseMsgWithInlineAttachments
    }
}
