using System.Xml.Serialization;

namespace SelveNor.Fta.LegacyXml
{
    /// <summary>
    /// One attachment of a message as the server's XML lists it.
    /// </summary>
    public class XmlAttachmentInfo
    {
        [XmlElement("id")]
        public string Id { get; set; }

        [XmlElement("filename")]
        public string FileName { get; set; }

        [XmlElement("size")]
        public long Size { get; set; }

        [XmlElement("content_type")]
        public string ContentType { get; set; }
    }
}
