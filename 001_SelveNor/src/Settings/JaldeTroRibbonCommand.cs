/*
 * Lists the ribbon commands, each serialized to XML under its own member name, plus alias names
 * that reuse existing values.
 */
using SelveNor.Wcf;
using System.Xml.Serialization;

namespace SelveNor.Settings
{
    public enum JaldeTroRibbonCommand
    {
        [XmlEnum]
        AttachFile,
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
        Options,
        // Names the other parts use for these values
        InsertFileRequest = FileRequest,
        /// <summary>
        /// ShowSetup equals Options and PrivateMessage equals SecureSend, so each pair compares
        /// equal and switches cannot tell them apart.
        /// </summary>
        ShowSetup = Options,
        PrivateMessage = SecureSend,
    }
}
