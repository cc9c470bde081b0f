/*
 * Outer message element whose single child message element holds the XmlMessage.
 */
using System.Xml.Serialization;

namespace SelveNor.Fta.LegacyXml
{
    [XmlRoot("message")]
    public class XmlMessageEnvelope
    {
        [XmlElement("message")]
        public XmlMessage Message { get; set; }
    }
}
