using Microsoft.Office.Interop.Outlook;
using Attachment = Microsoft.Office.Interop.Outlook.Attachment;
using Attachments = Microsoft.Office.Interop.Outlook.Attachments;

namespace SelveNor.ItemContainers
{
    /// <summary>
    /// The using aliases pin Attachment and Attachments to the Outlook interop types. AddAsSecure
    /// returns the attachment it added, and ReadAttachmentData returns a reader that follows the
    /// IAttachmentDataReader HasNext and Read pattern.
    /// </summary>
    interface ISecureAttachmentMarkWorker
    {
        /// <summary>
        /// Returns true if the attachment is marked as a secure attachment file.
        /// </summary>
        /// <param name="attachment">Outlook attachment to test.</param>
        /// <returns>True if the attachment holds data of the secure attachment type.</returns>
        bool IsSecureAttachment(Attachment attachment);

        /// <summary>
        /// Add a secure attachment file to an attachment list.
        /// </summary>
        /// <param name="attachments">Attachment collection to add a data.</param>
        /// <param name="fileName">File name of the data.</param>
        /// <param name="data">Binary data to save, such as an XML file.</param>
        Attachment AddAsSecure(Attachments attachments, string fileName, byte[] data);

        /// <summary>
        /// Creates a stream wrapper that can read uploaded data from a secure attachment.
        /// </summary>
        /// <param name="attachment">Attachment to wrap.</param>
        /// <returns>Stream reader.</returns>
        IAttachmentDataReader ReadAttachmentData(Attachment attachment);
    }
}
