/*
 * XML adapter for one attachment element that keeps no values of its own. Each mapped property
 * reads and writes straight through to a single wrapped UploadedAttachmentInfo, so after
 * deserialization Info already holds the parsed fields.
 */
using System.Xml.Serialization;

namespace SelveNor.Fta.LegacyXml
{
    [SerializablePortable]
    public class UploadedAttachmentInfoXml
    {
        /// <summary>
        /// Created once and never replaced, so an Info reference taken before deserialization still
        /// sees every later write.
        /// </summary>
        private readonly UploadedAttachmentInfo info = new UploadedAttachmentInfo();

        public UploadedAttachmentInfo Info { get { return info; } }

        [XmlElement("id")]
        public string Id { get { return this.info.Id; } set { this.info.Id = value; } }

        [XmlElement("filename")]
        public string FileName { get { return this.info.FileName; } set { this.info.FileName = value; } }

        [XmlElement("size")]
        public long Size { get { return this.info.Size; } set { this.info.Size = value; } }

        [XmlElement("content_type")]
        public string ContentType { get { return this.info.ContentType; } set { this.info.ContentType = value; } }

        [XmlElement("checksum")]
        public string Checksum { get { return this.info.Checksum; } set { this.info.Checksum = value; } }

        [XmlElement("crc32")]
        public string Crc32 { get { return this.info.Crc32; } set { this.info.Crc32 = value; } }

        /// <summary>
        /// With no XmlElement attribute, XmlSerializer writes this public property under its own
        /// name, HashAlgorithm.
        /// </summary>
        public HashAlgorithm HashAlgorithm { get { return this.info.HashAlgorithm; } set { this.info.HashAlgorithm = value; } }
    }
}
