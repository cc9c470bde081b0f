/*
 * XML shape of a chunks root that holds repeated chunk elements.
 */
using System.Xml.Serialization;

namespace SelveNor.Fta.LegacyXml
{
    [XmlRoot("chunks"), SerializablePortable]
    public class ChunkDataXml
    {
        [XmlElement("chunk")]
        public ChunkInfoElementXml[] Chunks { get; set; }
    }
}
