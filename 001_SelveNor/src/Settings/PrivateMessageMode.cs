/*
 * Enumerates the private-message modes, each written to XML under its own member name.
 */
using SelveNor.Wcf;
using System.Xml.Serialization;

namespace SelveNor.Settings
{
    public enum PrivateMessageMode
    {
        [XmlEnum]
        Default,
        [XmlEnum]
        UseServer,
        [XmlEnum]
        UsePdfIgnoreInlineAttachments,
        [XmlEnum]
        UseMsgWithInlineAttachments
    }
}
