/*
 * Collects an item's attachments as secure attachment containers and keeps each one's upload
 * status as JSON inside the attachment. CreateSecureAttachment serializes a status, adds it
 * through MarkWorker and appends the new wrapper to the collected list. GetSecureAttachments reads
 * each collected attachment's status once and throws when one cannot be read. The session id comes
 * from a delegate supplied by the caller.
 */
using Microsoft.Office.Interop.Outlook;
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using SelveNor.Uploads;
using SelveNor.OutlookModel;

namespace SelveNor
{
    namespace ItemContainers
    {
        /// <inheritdoc />
        internal class SecureAttachmentWorkerAttachments : OutlookAttachmentsCollector<SecureAttachmentContainerAttachment>, ISecureAttachmentWorker
        {
            private readonly Func<Guid> _sessionIdAccessor;

            /// <summary>
            /// The factory lambda wraps each collected COM attachment in a
            /// SecureAttachmentContainerAttachment.
            /// </summary>
            public SecureAttachmentWorkerAttachments(Attachments attachments, Func<Guid> sessionIdAccessor) : base(attachments, a => new SecureAttachmentContainerAttachment(a), true)
            {
                _sessionIdAccessor = sessionIdAccessor;
            }

            public Guid PickSessionId()
            {
                return _sessionIdAccessor();
            }

            public ISecureAttachmentContainer CreateSecureAttachment(UploadStatusFile file)
            {
                EnsureScanAttachments();
                using (var memoryStream = new MemoryStream())
                {
                    // The upload status is written as JSON into the buffer whose bytes become the
                    // attachment's data.
                    uploadStatusSerializer.WriteObject(memoryStream, file);
                    Attachment attachment = null;
                    try
                    {
                        attachment = MarkWorker.AddAsSecure(ComItem, file.FileName, memoryStream.ToArray());
                        var result = new SecureAttachmentContainerAttachment(attachment);
                        Attachments.Add(result);
                        // The wrapper now owns the COM attachment, so the local is nulled and the
                        // finally block does not release it. If adding fails first, the finally
                        // block releases the attachment.
                        attachment = null;
                        return result;
                    }
                    finally
                    {
                        OutlookComHelper.ReleaseComObject(attachment);
                        // Do not release result! We still need it
                    }
                }
            }

            /// <summary>
            /// One serializer instance is shared for both writing and reading upload status JSON.
            /// </summary>
            private static readonly DataContractJsonSerializer uploadStatusSerializer = new DataContractJsonSerializer(typeof(UploadStatusFile));

            /// <summary>
            /// Tries each data block from the attachment in turn and returns the first one that
            /// deserializes. A failure on an earlier block is logged (except
            /// SerializationException) and skipped, and a failure on the last block is rethrown.
            /// With no blocks at all, the result is null.
            /// </summary>
            public static UploadStatusFile ReadStatus(ISecureAttachmentMarkWorker markWorker, Attachment comAttachment)
            {
                var attachmentReader = markWorker.ReadAttachmentData(comAttachment);
                while (attachmentReader.HasNext)
                {
                    try
                    {
                        using (var memoryStream = new MemoryStream(attachmentReader.Read()))
                        {
                            return (UploadStatusFile) uploadStatusSerializer.ReadObject(memoryStream);
                        }
                    }
                    catch (Exception e)
                    {
                        // do not log serialization problems, as this is frequently just garbage data
                        if (!(e is SerializationException))
                        {
                            e.LogError();
                        }
                        // if this is the last one, we have to throw
                        if (!attachmentReader.HasNext)
                        {
                            throw;
                        }
                    }
                }
                return null;
            }

            /// <summary>
            /// A lazy iterator: each attachment's status is read only once and cached. Read errors
            /// go through Utils.ExecuteAndLogError. A null or failed read leaves no status, and the
            /// TransparentException then ends the enumeration at that attachment.
            /// </summary>
            public System.Collections.Generic.IEnumerable<ISecureAttachmentContainer> GetSecureAttachments()
            {
                foreach (var attachment in CollectedAttachments)
                {
                    if (!attachment.HasUploadStatus)
                    {
                        Utils.ExecuteAndLogError(() =>
                        {
                            return attachment.UploadStatus = ReadStatus(MarkWorker, attachment.ComItem);
                        });
                    }
                    // it seems that when attachment was deleted, someone switched 
                    // from correct data to null
                    // we don't have chance to read data after getEnumerator was scheduled to run
                    if (!attachment.HasUploadStatus)
                    {
                        throw new TransparentException($"Unable to process attachment {attachment.ComItem.DisplayName}, please retry uploading attachment");
                    }
                    yield return attachment;
                }
            }

            /// <summary>
            /// True when any attachment was collected; no upload status is read.
            /// </summary>
            public bool HasSecureAttachments()
            {
                return CollectedAttachments.Any();
            }
        }
    }
}
