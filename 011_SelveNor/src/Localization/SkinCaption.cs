/*
 * Names the skin texts a localization can look up, mostly as caption, screen tip and super tip
 * triples per command, plus button, label and option texts.
 */
namespace SelveNor.Localization
{
    /// <summary>
    /// Defines the available captions in a skin. 
    /// </summary>
    public enum SkinCaption
    {
        /// <summary>
        /// Values are implicit and follow declaration order from zero, so AttachFolderCaption is 0
        /// and IncludeGroupCaption is 38; inserting or reordering members changes the numbers of
        /// all later ones.
        /// </summary>
        AttachFolderCaption,
        AttachFolderScreenTip,
        AttachFolderSuperTip,

        ButtonCancelCaption,
        ButtonOkCaption,
        ButtonAbortCaption,
        ButtonSendCaption,

        FileLinkCaption,
        FileLinkScreenTip,
        FileLinkSuperTip,

        FileRequestCaption,
        FileRequestScreenTip,
        FileRequestSuperTip,

        LabelFilesExpire,
        LabelNumberOfDownloadsShort,

        LabelSenderAlias,
        LabelAccessRestriction,

        OptionsLauncherCaption,
        OptionsLauncherScreenTip,
        OptionsLauncherSuperTip,

        ResendFilesCaption,
        ResendFilesScreenTip,
        ResendFilesSuperTip,

        SecureAttachAllCaption,
        SecureAttachAllScreenTip,
        SecureAttachAllSuperTip,

        SecureAttachCaption,
        SecureAttachScreenTip,
        SecureAttachSuperTip,

        SecureSendCaption,
        SecureSendScreenTip,
        SecureSendSuperTip,

        TreatAsDefaultOptionCaption,
        TreatAsDefaultOptionTooltip,

        PasswordLabel,

        AttachFileCaption,
        AttachFileScreenTip,
        AttachFileSuperTip,

        IncludeGroupCaption
    }
}
