/*
 * XML list of full XmlMessage entries under a messages root.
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
