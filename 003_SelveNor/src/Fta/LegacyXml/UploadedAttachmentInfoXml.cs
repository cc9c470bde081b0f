/*
 * Adapts UploadedAttachmentInfo for XmlSerializer. Every property reads and writes straight
 * through to one wrapped instance, so values set while deserializing land in Info with no copy
 * step. HashAlgorithm has no XmlElement name and is serialized under its property name.
 */
using System.Xml.Serialization;

namespace SelveNor.Fta.LegacyXml
{
    [SerializablePortable]
    public class UploadedAttachmentInfoXml
    {
        /// <summary>
        /// Created once in the parameterless constructor, which XmlSerializer requires, and never
        /// replaced.
        /// </summary>
        private readonly UploadedAttachmentInfo info;

        [XmlElement("id")]
        public string Id
        {
            get { return info.Id; }
            set { info.Id = value; }
        }

        [XmlElement("filename")]
        public string FileName
        {
            get { return info.FileName; }
            set { info.FileName = value; }
        }

        [XmlElement("size")]
        public long Size
        {
            get { return info.Size; }
            set { info.Size = value; }
        }

        [XmlElement("content_type")]
        public string ContentType
        {
            get { return info.ContentType; }
            set { info.ContentType = value; }
        }

        [XmlElement("checksum")]
        public string Checksum
        {
            get { return info.Checksum; }
            set { info.Checksum = value; }
        }

        [XmlElement("crc32")]
        public string Crc32
        {
            get { return info.Crc32; }
            set { info.Crc32 = value; }
        }

        public HashAlgorithm HashAlgorithm
        {
            get { return info.HashAlgorithm; }
            set { info.HashAlgorithm = value; }
        }

        /// <summary>
        /// The wrapped object itself, not a copy, so later changes through the XML properties show
        /// here.
        /// </summary>
        public UploadedAttachmentInfo Info
        {
            get { return info; }
        }

        public UploadedAttachmentInfoXml()
        {
            info = new UploadedAttachmentInfo();
        }
    }
}
