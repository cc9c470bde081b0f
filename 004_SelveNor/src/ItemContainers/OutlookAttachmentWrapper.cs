/*
 * Wraps an Outlook attachment and exposes its names, source path, size, inline status, record key
 * and raw bytes, caching the costlier values. Many reads fall back instead of throwing: the file
 * name becomes a fixed placeholder, an empty display name falls back to the file name, and an
 * unknown size reads as zero. The source path is found once and is taken from the attachment's own
 * path when possible, otherwise from a temporary copy Outlook writes.
 */
using SelveNor.Windows;
using System;
using System.IO;
using System.Runtime.InteropServices;
using OutlookApi = Microsoft.Office.Interop.Outlook;

namespace SelveNor.ItemContainers
{
    internal class OutlookAttachmentWrapper : ComItemWrapper<OutlookApi.Attachment>, IOutlookAttachmentWrapper
    {
        /// <summary>
        /// MAPI tags read through PropertyAccessor: a non-empty content ID makes the attachment
        /// count as inline, the record key is converted from binary, and the data tag carries the
        /// file bytes.
        /// </summary>
        private const string PR_ATTACH_CONTENT_ID = "http://schemas.microsoft.com/mapi/proptag/0x3712001F";
        private const string PR_RECORD_KEY = "http://schemas.microsoft.com/mapi/proptag/0x0FF90102";
        private const string PR_ATTACH_DATA_BIN = "http://schemas.microsoft.com/mapi/proptag/0x37010102";

        #region Automatic resource management

        private ComItemWrapper<OutlookApi.PropertyAccessor> _propertyAccessor = null;
        /// <summary>
        /// Created on first use and kept, so GetData and SetData share one accessor that this
        /// wrapper disposes in Dispose.
        /// </summary>
        private OutlookApi.PropertyAccessor PropertyAccessor => (_propertyAccessor ?? (_propertyAccessor = new ComItemWrapper<OutlookApi.PropertyAccessor>(ComItem.PropertyAccessor))).ComItem;

        protected override void Dispose(bool isDisposing)
        {
            if (isDisposing)
            {
                _propertyAccessor?.Dispose();
            }

            base.Dispose(isDisposing);
        }

        #endregion

        #region Constructors

        public OutlookAttachmentWrapper(OutlookApi.Attachment attachment, bool autoRelease)
          : base(attachment, autoRelease)
        {
        }

        public OutlookAttachmentWrapper(OutlookApi.Attachment attachment)
          : base(attachment)
        {
        }

        #endregion

        #region FileName

        private string _fileName = null;

        public string DisplayName
        {
            get
            {
                var displayName = ComItem.DisplayName;
                return string.IsNullOrEmpty(displayName) ? FileName : displayName;
            }
        }

        public string FileName
        {
            get
            {
                try
                {
                    // Only a successful read is cached; after a COMException the placeholder is
                    // returned and the next call asks Outlook again.
                    return _fileName ?? (_fileName = ComItem.FileName);
                }
                catch (COMException)
                {
                    return "attachment";
                }
            }
        }

        public string FileNameOnDisk
        {
            get
            {
                string fileName = null;
                try
                {
                    // An empty detected path gives an empty name, and COM or argument errors leave
                    // the name null; both cases fall back to FileName.
                    fileName = Path.GetFileName(SourcePathInfo.Path);
                }
                catch (COMException)
                {
                }
                catch (ArgumentException)
                {
                }

                return string.IsNullOrEmpty(fileName) ? FileName : fileName;
            }
        }

        #endregion

        #region SourcePath

        private SourcePathInfoData _sourcePath = null;

        /// <summary>
        /// Tries the attachment's own PathName for by-reference and by-value attachments, then a
        /// temporary file from Outlook for by-value ones (flagged as temp), and otherwise an empty
        /// path. A COM failure at one step moves on to the next.
        /// </summary>
        private SourcePathInfoData DetectSourcePath()
        {
            var attachmentType = ComItem.Type;
            if (attachmentType == OutlookApi.OlAttachmentType.olByReference || attachmentType == OutlookApi.OlAttachmentType.olByValue)
            {
                try
                {
                    var filePath = ComItem.PathName;
                    if (!string.IsNullOrEmpty(filePath))
                    {
                        return new SourcePathInfoData(this, filePath, false);
                    }
                }
                catch (COMException)
                {
                }
            }

            try
            {
                if (attachmentType == OutlookApi.OlAttachmentType.olByValue)
                {
                    var tempFilePath = ComItem.GetTemporaryFilePath();
                    return new SourcePathInfoData(this, tempFilePath, true);
                }
            }
            catch (COMException)
            {
            }

            return new SourcePathInfoData(this, "", false);
        }

        /// <summary>
        /// Detected once and cached, so Outlook is asked for a temp copy at most once per wrapper.
        /// </summary>
        public ISourcePathInfo SourcePathInfo => _sourcePath ?? (_sourcePath = DetectSourcePath());

        public void Delete() => ComItem.Delete();

        private class SourcePathInfoData : ISourcePathInfo
        {
            private readonly IOutlookAttachmentWrapper _parent;
            private readonly string _path;
            private readonly bool _isTemp;

            public SourcePathInfoData(IOutlookAttachmentWrapper parent, string path, bool isTemp)
            {
                _parent = parent;
                _path = path;
                _isTemp = isTemp;
            }

            public string Path => _path;
            public bool IsTempPath => _isTemp;

            public void CopyTo(string filePath)
            {
                File.Copy(_path, filePath, true);
            }

            public bool MatchesAttachment()
            {
                if (string.IsNullOrWhiteSpace(_path)) return false;

                var fi = new FileInfo(_path);

                // A 2048-byte file matches only when Size is 2048; an empty path never matches.
                return fi.Exists && fi.Length == _parent.Size;
            }
        }

        #endregion

        #region Size

        private int? sizeResolved = null;

        /// <summary>
        /// Keeps Outlook's Size unless it is zero or less on an attachment that is not by value. In
        /// that case it reads MAPI property 0x0E200003 from the underlying MAPI object, defaulting
        /// to 0, and narrows it to int.
        /// </summary>
        private void DetectSize()
        {
            int size = ComItem.Size;
            if (size > 0 || ComItem.Type == OutlookApi.OlAttachmentType.olByValue)
            {
                this.sizeResolved = size;
            }
            else
            {
                using (ComItemWrapper mapiObj = new ComItemWrapper(ComItem.MAPIOBJECT))
                {
                    this.sizeResolved = (int)OutlookModel.MAPIComHelper.GetMAPIPropertyLong(mapiObj.ComItem, 0x0E200003u, 0L);
                }
            }
        }

        public int Size
        {
            get
            {
                if (!sizeResolved.HasValue)
                {
                    // If DetectSize fails before assigning, sizeResolved stays null, this returns
                    // 0 and a later read tries again.
                    Utils.ExecuteAndLogError(this.DetectSize);
                }

                return sizeResolved ?? 0;
            }
        }

        #endregion

        public void SaveAsFile(string filePath) => ComItem.SaveAsFile(filePath);

        private enum PropertyType
        {
            String,
            Binary
        }

        /// <summary>
        /// Uses a fresh accessor that is released in finally whatever the outcome, and any
        /// exception yields null. Binary values pass through BinaryToString, so callers get a
        /// string in both cases.
        /// </summary>
        private static object GetProperty(OutlookApi.Attachment comItem, string propertyId, PropertyType type)
        {
            OutlookApi.PropertyAccessor pa = null;
            try
            {
                pa = comItem.PropertyAccessor;
                dynamic result = pa.GetProperty(propertyId);
                return type == PropertyType.Binary ? pa.BinaryToString(result) : result;
            }
            catch
            {
                return null;
            }
            finally
            {
                OutlookModel.OutlookComHelper.ReleaseComObject(pa);
            }
        }
        public string RecordKey => GetProperty(ComItem, PR_RECORD_KEY, PropertyType.Binary) as string;

        public static bool IsAttachmentInline(OutlookApi.Attachment comItem)
        {
            return !string.IsNullOrEmpty(GetProperty(comItem, PR_ATTACH_CONTENT_ID, PropertyType.String) as string);
        }

        public bool IsInline => IsAttachmentInline(ComItem);

        /// <summary>
        /// COM and argument errors, and any value that is not a byte array, give null.
        /// </summary>
        public byte[] GetData()
        {
            try
            {
                return PropertyAccessor.GetProperty(PR_ATTACH_DATA_BIN) as byte[];
            }
            catch (COMException)
            {
                return null;
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        public void SetData(byte[] value)
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }

            PropertyAccessor.SetProperty(PR_ATTACH_DATA_BIN, value);
        }
    }
}
