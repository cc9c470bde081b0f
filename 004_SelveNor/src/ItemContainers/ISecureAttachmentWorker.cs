using System;
using System.Collections.Generic;
using SelveNor.Uploads;

namespace SelveNor.ItemContainers
{
    /// <summary>
    /// PickSessionId always yields an identifier, while
    /// IOutlookItemPreferencesSerializer.QuerySessionId returns null when none exists.
    /// </summary>
    interface ISecureAttachmentWorker : IDisposable, ICachedContainer
    {
        bool HasSecureAttachments();

        IEnumerable<ISecureAttachmentContainer> GetSecureAttachments();

        /// <summary>
        /// Create and add a secure attachment based upon the parameter values supplied.
        /// </summary>
        /// <param name="file">File to store in a secure attachment.</param>
        /// <returns>An attachment container with the data supplied.</returns>
        ISecureAttachmentContainer CreateSecureAttachment(UploadStatusFile file);

        /// <summary>
        /// Gets a session identifier to use for this email, either by reading an existing identifier or create a new one.
        /// </summary>
        /// <returns>A valid identifier.</returns>
        Guid PickSessionId();
    }
}
