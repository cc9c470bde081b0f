/*
 * Marks protected attachments by a file name extension. Such attachments are added from bytes
 * through a temp file with that ending and recognised as by-value, non-inline attachments whose
 * name ends that way. Reading goes through a reader that first tries the attachment's data
 * property and then a save-to-temp-file round trip. Temp files come from one temp-folder worker
 * held in a static field.
 */
using SelveNor.OutlookModel;
using SelveNor.Windows;
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using OutlookApi = Microsoft.Office.Interop.Outlook;

namespace SelveNor.ItemContainers
{
    internal class SecureAttachmentMarkWorkerByName : ISecureAttachmentMarkWorker
    {
        private static readonly TempFolderWorker tempFolderWorker = ClassFactory.Instance.CreatePolicy<TempFolderWorker>();

        private const string ManagedFileExtension = ".selvenor";

        /// <summary>
        /// The temp file is written and closed before Add runs, so Outlook reads a complete file; a
        /// null data array throws.
        /// </summary>
        public OutlookApi.Attachment AddAsSecure(OutlookApi.Attachments attachments, string fileName, byte[] data)
        {
            // The temp file gets the managed extension (report.pdf becomes report.pdf.selvenor),
            // while Add is given the plain fileName as its display name.
            var tempFileName = tempFolderWorker.GetFile(fileName + ManagedFileExtension);

            using (var stream = tempFileName.CreateFile())
            {
                stream.Write(data, 0, data.Length);
            }

            // Missing.Value leaves the type and position arguments of Add at their defaults.
            return attachments.Add(tempFileName.File.FullName, Missing.Value, Missing.Value, fileName);
        }

        #region IsSecureAttachment

        private static string GetAttachmentFileName(OutlookApi.Attachment attachment)
        {
            try
            {
                return attachment.FileName;
            }
            catch (COMException)
            {
                return "attachment";
            }
        }

        public bool IsSecureAttachment(OutlookApi.Attachment attachment)
        {
            try
            {
                // The extension test ignores case, and a COM failure on any of the reads counts as
                // not secure.
                return attachment.Type == OutlookApi.OlAttachmentType.olByValue && !OutlookAttachmentWrapper.IsAttachmentInline(attachment) && attachment.FileName.EndsWith(ManagedFileExtension, StringComparison.OrdinalIgnoreCase);
            }
            catch (COMException)
            {
                return false;
            }
        }

        #endregion

        #region ReadAttachmentData

        private class AttachmentDataReader : IAttachmentDataReader
        {
            private readonly OutlookApi.Attachment _attachment;

            public AttachmentDataReader(OutlookApi.Attachment attachment)
            {
                _attachment = attachment;
            }

            private byte[] ReadDirect()
            {
                // After the read, disposing the wrapper also disposes the property accessor it
                // created.
                using (var at = new OutlookAttachmentWrapper(this._attachment, false))
                {
                    return at.GetData();
                }
            }

            private byte[] SaveAndRead()
            {
                // Each retry after an IOException uses a new temp name; attempts 0 to 6 are made
                // and the seventh failure is rethrown.
                var attempt = 0;

                while (true)
                {
                    try
                    {
                        return SaveAndReadFromFile(this._attachment, attempt);
                    }
                    catch (IOException)
                    {
                        if (attempt > 5)
                        {
                            throw;
                        }
                        attempt++;
                        continue;
                    }
                }
            }

            private int stageId;

            public bool HasNext => stageId < 2;

            private byte[] ReadInner()
            {
                switch (stageId)
                {
                    case 0:
                        return ReadDirect();
                    case 1:
                        return SaveAndRead();
                    default:
                        throw new InvalidOperationException();
                }
            }

            /// <summary>
            /// Data is usable only with more than two bytes whose first two are not both zero;
            /// {0,0,5} is rejected and the next stage runs. Rejected stages are not revisited by
            /// later calls, and null comes back once both stages are used up.
            /// </summary>
            public byte[] Read()
            {
                while (HasNext)
                {
                    var data = ReadInner();

                    if (data != null && 
                        data.Length > 2 &&
                        (data[0] != 0 || data[1] != 0))
                    {
                        return data;
                    }

                    stageId++;
                }

                return null;
            }
        }

        public IAttachmentDataReader ReadAttachmentData(OutlookApi.Attachment attachment)
        {
            return new AttachmentDataReader(attachment);
        }

        private static byte[] SaveAndReadFromFile(OutlookApi.Attachment attachment, int attempt)
        {
            // For example, doc.selvenor becomes doc.selvenor.deserialize, and on attempt 2
            // doc.selvenor.deserialize2. Each retry therefore avoids a file left locked by an
            // earlier one.
            var fileName = Path.ChangeExtension(GetAttachmentFileName(attachment), ".selvenor.deserialize");

            if (attempt > 0)
            {
                fileName += attempt.ToString("0", CultureInfo.InvariantCulture);
            }

            var tempFileName = tempFolderWorker.GetFile(fileName);

            try
            {
                var tempFilePath = tempFileName.File.FullName;

                // Only the first attempt creates the file, and every attempt clears the path
                // before SaveAsFile writes to it.
                if (attempt == 0)
                {
                    using (tempFileName.CreateFile())
                    { }
                }

                DeleteIfExists(tempFileName);
                attachment.SaveAsFile(tempFilePath);

                return File.ReadAllBytes(tempFilePath);
            }
            finally
            {
                // Cleanup runs on success and on failure; an IOException still reaches SaveAndRead
                // for a retry afterwards.
                DeleteIfExists(tempFileName);
            }
        }

        /// <summary>
        /// IO errors on delete are ignored, so a locked file does not replace the read's result or
        /// exception.
        /// </summary>
        private static void DeleteIfExists(TempFileWorker fileSource)
        {
            try
            {
                if (fileSource.File.Exists) fileSource.File.Delete();
            }
            catch (IOException)
            { }
        }

        #endregion
    }
}
