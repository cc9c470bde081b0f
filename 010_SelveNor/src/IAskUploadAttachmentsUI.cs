using SelveNor.Wcf;

namespace SelveNor
{
  /// <summary>
  ///   Dialog to select sts to delete or upload in session.
  /// </summary>
  public interface IAskUploadAttachmentsUI
  {
    /// <summary>
    ///   Gets a value indicating whether [upload all].
    /// </summary>
    /// <value>
    ///   <c>true</c> if [upload all]; otherwise, <c>false</c>.
    /// </value>
    bool UploadAll { get; }

    /// <summary>
    ///   Deletes the attachments.
    /// </summary>
    /// <returns>deleted items</returns>
    AttachmentSourceInfo[] DeleteAttachments();

    /// <summary>
    ///   Uploads the attachments.
    /// </summary>
    /// <returns>ass selected items</returns>
    AttachmentSourceInfo[] UploadAttachments();
  }
}
