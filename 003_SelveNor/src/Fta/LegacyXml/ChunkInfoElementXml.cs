/*
 * Maps for XmlSerializer an XML document whose root "chunks" element holds repeated "chunk"
 * elements, each with an integer "id" and a long "size".
 */
using System.Xml.Serialization;

namespace SelveNor.Fta.LegacyXml
{
    [XmlRoot("chunks")]
    [SerializablePortable]
    public class ChunkDataXml
    {
        [XmlElement("chunk")]
        public ChunkInfoElementXml[] Chunks
        {
            get;
            set;
        }
    }

    [SerializablePortable]
    public struct ChunkInfoElementXml
    {
        [XmlElement("id")]
        public int Id { get; set; }

        [XmlElement("size")]
        public long Size { get; set; }
    }
}
