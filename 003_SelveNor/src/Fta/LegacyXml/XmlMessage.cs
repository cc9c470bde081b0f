/*
 * A message element adding body text and an attachment list to the inherited fields.
 */
using System.Xml.Serialization;

namespace SelveNor.Fta.LegacyXml
{
    [XmlRoot("message")]
    public class XmlMessage : XmlMessageInfo
    {
        /// <summary>
        /// Gets or sets the message.
        /// </summary>
        [XmlElement("message")]
        public string Message { get; set; }

        /// <summary>
        /// Serialized as an &lt;attachments&gt; wrapper holding &lt;attachment&gt; children.
        /// </summary>
        [XmlArray("attachments")]
        [XmlArrayItem("attachment")]
        public XmlAttachmentInfo[] Attachments { get; set; }
    }
}
