/*
 * XML shape of an attachments root with repeated attachment elements, each read through
 * UploadedAttachmentInfoXml.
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
