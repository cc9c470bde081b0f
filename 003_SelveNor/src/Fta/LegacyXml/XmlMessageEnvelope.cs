/*
 * Outer <message> root wrapping one nested <message> element.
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
