/*
 * Root <attachments> document whose repeated <attachment> elements fill the array.
 */
using System.Xml.Serialization;

namespace SelveNor.Fta.LegacyXml
{
    [SerializablePortable]
    [XmlRoot("attachments")]
    public class UploadedAttachmentsXml
    {
        [XmlElement("attachment")]
        public UploadedAttachmentInfoXml[] Attachments { get; set; }
    }
}
