/*
 * Root <messages> document holding repeated <message> elements.
 */
using System.Xml.Serialization;

namespace SelveNor.Fta.LegacyXml
{
    [XmlRoot("messages")]
    public class XmlMessageInfoArray
    {
        [XmlElement("message")]
        public XmlMessage[] Messages { get; set; }
    }
}
