using System.Windows.Forms;
using SelveNor.Settings;
using SelveNor.Wcf;

namespace SelveNor
{
  /// <summary>
  ///   Common operation in windows UI.
  /// </summary>
  public interface IWinUiHelper
  {
    /// <summary>
    /// Shows the login page.
    /// </summary>
    /// <param name="ownerWindow">The owner window.</param>
    /// <param name="settingsProvider">The settings provider.</param>
    /// <param name="behavior">The behavior.</param>
    /// <param name="request">The request.</param>
    /// <param name="forceModal">if set to <c>true</c> [force modal].</param>
    /// <returns>config result</returns>
    ShowConfigResult ShowLogin(IWin32Window ownerWindow, ISettingsProvider settingsProvider, ShowLoginBehavior behavior, DisplayConfigRequest request, bool forceModal);

    /// <summary>
    /// Checks settings, if not valid calls settings application.
    /// </summary>
    /// <returns>Returns true if settings has changed.</returns>
    SharedSettings EnsureSettings();

    /// <summary>
    ///   Displays the inject URL.
    /// </summary>
    /// <param name="request">The request is a url to inject in native browser.</param>
    void DisplayInjectUrl(InjectUrlRequest request);

    /// <summary>
    ///   Displays the manage attachments dialog.
    /// </summary>
    /// <param name="request">The request.</param>
    /// <returns>result</returns>
    ManageAttachmentsResponse DisplayManageAttachments(ManageAttachmentsRequest request);

    /// <summary>
    ///   Displays the open file dialog.
    /// </summary>
    /// <param name="request">The initial folder.</param>
    /// <returns>
    ///   selected folder
    /// </returns>
    FileSourceInfo[] DisplayOpenFileDialog(OpenFileDialogRequest request);

    /// <summary>
    ///   Displays the select files resend.
    /// </summary>
    /// <param name="request">The request.</param>
    /// <returns>files to resend</returns>
    ResendFileInfo[] DisplaySelectFilesResend(SelectFilesResendRequest request);

    /// <summary>
    ///   Gets a value for easier access to notification helper used by ui for notifications.
    /// </summary>
    IUiHelper NotificationHelper { get; }
  }
}
