using System.Xml.Serialization;

namespace SelveNor.Settings
{
    ///<summary>
    ///Describes optional default actions for send message operation
    ///</summary>
    public enum AutoUploadWhenSendEmail
    {
        ///<summary>
        ///No action
        ///</summary>
        [XmlEnum]
        NoAction = 0,

        ///<summary>
        ///Displays main application form
        ///</summary>
        [XmlEnum]
        AllowDisplayForm = 1,

        ///<summary>
        ///Execute automatic upload
        ///</summary>
        [XmlEnum]
        AllowAutoUpload = 2,
        // Names the other parts use for these values
        AlwaysDeny = NoAction,
        AskUpload = AllowDisplayForm,
        AllowUpload = AllowAutoUpload,
        None = AllowDisplayForm,
        AllAttachments = AllowAutoUpload,
        AutoUploadLargeFiles = AllowDisplayForm,
        AutoUploadAll = AllowAutoUpload,
    }
}
