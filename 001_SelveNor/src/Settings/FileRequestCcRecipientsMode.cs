using System.Xml.Serialization;

namespace SelveNor.Settings
{
    /// <summary>
    /// Describes actions modes for recipients in CC list.
    /// </summary>
    public enum FileRequestCcRecipientsMode
    {
        /// <summary>
        /// CC recipients exists in the given email message.
        /// This could be abnormal in some contexts as generated email message expect to receive the link,
        /// but it would be normal behaviour in MS Exchange Journaling cases 
        /// since the journaling log data are forwarded CC using SMPT transport rules.
        /// Policies usually followed to prevent such behaviour
        /// if these policies are not violaed devs should select the <see cref="Silent"/> behavior
        /// </summary>
        [XmlEnum]
        Default = 0,

        /// <summary>
        /// Informs user that cc recipients should not to be presented
        /// </summary>
        /// <remarks>
        /// This is default mode for backward compatibility
        /// </remarks>
        [XmlEnum]
        Warn = 1,

        /// <summary>
        /// This mode silently removes all cc recipients from list.
        /// This is the Default mode.
        /// </summary>
        [XmlEnum]
        Silent = 2,

        /// <summary>
        /// This mode allow any request to server to test send if cc recipients are not available.
        /// This mode most likely displays the error message about cc restriction.
        /// </summary>
        [XmlEnum]
        Error = 3,
        // Names the other parts use for these values
        Abort = Error,
    }
}
