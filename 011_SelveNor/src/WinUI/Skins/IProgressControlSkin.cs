using System;

namespace SelveNor.WinUI.Skins
{
    /// <summary>
    /// Defines the upload panel: send and secure attach buttons, the send options, the list of
    /// files and the progress of the current and all uploads.
    /// </summary>
    public interface IProgressControlSkin
    {
        ISkinButton SendBox { get; }
        ISkinButton OptionsBox { get; }
        ISkinButton SecureAttachBox { get; }
        ISkinButton SecureAttachFolderBox { get; }
        ISkinButton ResendFilesBox { get; }
        ISkinButton SecureSendBox { get; }
        ISkinButton ClosePanel { get; }

        ISkinListSelector SecurityModeSelector { get; }
        ISkinOptionSelector AutoStartSend { get; }
        ISkinOptionSelector PrivateMessageBox { get; }
        ISkinOptionSelector ZipFile { get; }
        ISkinDateValueSelector ExpirationDate { get; }
        ISkinIntValueEditor ExpirationCount { get; }
        ISkinMultipleSelector ItemsSelector { get; }
        ISkinProgressIndicator ProgressCurrent { get; }
        ISkinProgressIndicator ProgressTotal { get; }

        /// <summary>Gets whether the private message option is shown.</summary>
        bool PrivateMessageBoxVisible { get; }

        /// <summary>Gets or sets whether the progress panel is shown.</summary>
        bool ProgressPanelVisible { get; set; }

        event EventHandler ProgressPanelDoHide;
        event EventHandler DoCancelCurrent;
        event EventHandler DoCancelAll;
        event EventHandler DoOpen;
        event EventHandler DoDelete;

        void SetAttachTooltip(string message);

        void SetProgressTotal(string message);

        /// <summary>Shows or hides the navigation pane and the list, and returns the height they need.</summary>
        int CalculateDesiredHeight(bool showNavigationPane, bool showList);
    }
}
