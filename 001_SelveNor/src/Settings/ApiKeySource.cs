using System.Xml.Serialization;

namespace SelveNor.Settings
{
    /// <summary>
    /// Authentication source of current API key
    /// </summary>
    public enum ApiKeySource
    {
        /// <summary>
        /// No key username
        /// </summary>
        [XmlEnum]
        None = 0,

        /// <summary>
        /// Manually entered username
        /// </summary>
        [XmlEnum]
        Manual = 1,

        /// <summary>
        /// Saml protocol username
        /// </summary>
        [XmlEnum]
        SAML = 2,

        /// <summary>
        /// Windows Password agent username
        /// </summary>
        [XmlEnum]
        WinAuthProxy = 3,

        /// <summary>
        /// User session username
        /// </summary>
        [XmlEnum]
        Session = 4,
        // Names the other parts use for these values
        PersistAsSamlSession = SAML,
        PersistAsApiSession = Session,
    }
}
