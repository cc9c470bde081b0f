/*
 * Full message XML: the shared XmlMessageInfo fields plus body text and attachment items nested
 * inside an attachments element.
 */
using System.Xml.Serialization;

namespace SelveNor.Fta.LegacyXml
{
    [XmlRoot("message")]
    public class XmlMessage : XmlMessageInfo
    {
        [XmlElement("message")]
        public string Message { get; set; }

        [XmlArray("attachments"), XmlArrayItem("attachment")]
        public XmlAttachmentInfo[] Attachments { get; set; }
    }
}
