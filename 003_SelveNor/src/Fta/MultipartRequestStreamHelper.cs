/*
 * Builds a multipart/form-data body in two passes. In emulation mode, fields and file headers go
 * to an in-memory stream while file bodies are only recorded, so CloseWriter can store the header
 * length and GetContentLength can add the file sizes to it. Replay then attaches a writer to the
 * real stream, rewrites the plain fields and then the file parts, and streams the file bytes
 * through the inherited WriteInner. The order is: write in emulation, CloseWriter,
 * GetContentLength, then Replay.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using SelveNor.HttpHelpers;
// ReSharper disable MemberCanBePrivate.Global
// ReSharper disable UnusedAutoPropertyAccessor.Local
// ReSharper disable AutoPropertyCanBeMadeGetOnly.Local
namespace SelveNor.Fta
{
    internal class MultipartRequestStreamHelper : RequestStreamHelper, IDisposable
    {
        // Idea: http://stackoverflow.com/questions/411789/manual-multipart-form-post-with-system-net-webrequest-and-a-filestream
        private readonly ILocalFileProvider fileProvider;
        private readonly IExceptionFactory exceptionFactory;

        #region IDisposable Members

        /// <summary>
        /// Built from the current clock ticks in hex; the same value must appear in the request's
        /// Content-Type header for the parts to be found.
        /// </summary>
        public readonly String Boundary = "----------" + DateTime.Now.Ticks.ToString("x", CultureInfo.InvariantCulture);

        private MemoryStream _writerStream;
        private StreamWriter _writer;
        /// <summary>
        /// Byte count of everything written in emulation mode, captured by CloseWriter; file bodies
        /// are not included.
        /// </summary>
        private Int64 _lastLength;
        /// <summary>
        /// True only for the writer the constructor creates over the memory stream; a writer on a
        /// caller's stream is not disposed, so that stream stays open.
        /// </summary>
        private Boolean _autoClose;
        private Boolean _emulationMode;

        /// <summary>
        /// Fields and files recorded during emulation, in write order, for use by Replay and
        /// GetContentLength.
        /// </summary>
        private readonly List<FieldData> _allFields = new List<FieldData>();

        public MultipartRequestStreamHelper(ILocalFileProvider fileProvider, IExceptionFactory exceptionFactory)
        {
            _writerStream = new MemoryStream();
            _writer = new StreamWriter(_writerStream);
            _autoClose = true;
            this.fileProvider = fileProvider;
            this.exceptionFactory = exceptionFactory;
        }

        /// <summary>
        /// Writes the closing "--boundary--" unless the upload was canceled, then releases the
        /// writer and the memory stream; setting the writer to null lets SetWriter accept a new
        /// one.
        /// </summary>
        public void CloseWriter()
        {
            if (_writer != null)
            {
                if (!Canceled)
                {
                    _writer.Write("--");
                    _writer.Write(Boundary);
                    _writer.Write("--");
                    // Ensure data is written to _writerStream
                    _writer.Flush();
                    if (_emulationMode)
                    {
                        // In emulation, the stream position after the final flush equals the
                        // number of body bytes other than file contents.
                        _lastLength = _writer.BaseStream.Position;
                    }
                }
                if (_autoClose)
                {
                    _writer.Flush();
                    _writer.Dispose();
                }
                _writer = null;
            }
            if (_writerStream != null)
            {
                _writerStream.Dispose();
                _writerStream = null;
            }
        }

        #endregion
        #region IDisposable-related code

        /// <summary>
        /// Base cleanup runs first; the writer is closed only on explicit disposal, not from a
        /// finalizer.
        /// </summary>
        protected override void Dispose(Boolean disposing)
        {
            base.Dispose(disposing);
            if (!disposing) return;
            CloseWriter();
        }

        #endregion

        private void SetWriter(Stream s)
        {
            // Refuses a second writer, so CloseWriter must have run before Replay.
            if (_writer != null) throw new InvalidOperationException();
            _writer = new StreamWriter(s);
            _autoClose = false;
        }

        public void Replay(Stream newStream)
        {
            _emulationMode = false;
            _autoClose = false;
            SetWriter(newStream);
            foreach (var data in _allFields)
            {
                if (String.IsNullOrEmpty(data.FilePath))
                {
                    // Plain fields go out before any file part, whatever order they were written
                    // in.
                    WriteField(data.FieldName, data.FieldValue!);
                }
            }
            foreach (var data in _allFields)
            {
                if (String.IsNullOrEmpty(data.FilePath)) continue;
                // For file entries, FieldValue holds the alias given when the entry was recorded;
                // the file is looked up again by its path.
                WriteFile(data.FieldName, data.FilePath!, data.FieldValue!, data.ChunkInfo);
            }
            // Emulation is off by now, so CloseWriter writes the closing boundary to the real
            // stream without changing _lastLength.
            CloseWriter();
        }

        private void WriteFieldHeader(String name)
        {
            _writer.Write("--");
            _writer.Write(Boundary);
            _writer.Write("\r\nContent-Disposition: form-data; name=\"");
            _writer.Write(Utils.HtmlEncode(name));
            _writer.Write("\"");
        }

        public void WriteField([NotNull] String name, [NotNull] String value)
        {
            WriteFieldHeader(name);
            _writer.Write("\r\n\r\n");
            _writer.Write(Utils.HtmlEncode(value));
            _writer.Write("\r\n");

            // Recorded only while emulating; Replay runs with emulation off, so replayed fields
            // are not recorded twice.
            if (_emulationMode)
            {
                var data = new FieldData { FieldName = name, FieldValue = value };
                _allFields.Add(data);
            }
        }

        public Boolean EmulationMode
        {
            get => _emulationMode;
            set => _emulationMode = value;
        }

        /// <summary>
        /// Uses the file's own name as the part's filename.
        /// </summary>
        public void WriteFile(String fieldName, String filePath)
        {
            var localFile = fileProvider.GetFile(filePath);
            WriteFile(fieldName, localFile, localFile.FileName, null);
        }

        /// <summary>
        /// Adds each file's size to the emulated header length: the chunk Size when a chunk is
        /// given, or else the file length from the provider; a null file or a non-positive length
        /// adds nothing. Example: 400 header bytes plus one chunk of Size 1,048,576 gives
        /// 1,048,976.
        /// </summary>
        public long GetContentLength()
        {
            var contentLength = _lastLength;
            foreach (var fieldData in _allFields)
            {
                if (String.IsNullOrEmpty(fieldData.FilePath)) continue;
                if (fieldData.ChunkInfo.HasValue)
                {
                    contentLength += fieldData.ChunkInfo.Value.Size;
                }
                else
                {
                    var localFileInfo = fileProvider.GetFile(fieldData.FilePath);
                    if (localFileInfo == null) continue;
                    var l = localFileInfo.Length;
                    if (l <= 0) continue;
                    contentLength += l;
                }
            }
            return contentLength;
        }

        /// <summary>
        /// Looks the file up by path, so the alias sent as filename can differ from the file's own
        /// name.
        /// </summary>
        public void WriteFile(String fieldName, String filePath, String alias, ChunkInfoElement? chunk)
        {
            var localFile = fileProvider.GetFile(filePath);
            WriteFile(fieldName, localFile, alias, chunk);
        }

        public void WriteFile(String fieldName, ILocalFileInfo localFile, String alias, ChunkInfoElement? chunk)
        {
            // A missing file throws before any header bytes are written.
            if (!localFile.Exists)
            {
                throw exceptionFactory.CreateFileNotFoundException(localFile);
            }

            _writer.Write("--");
            _writer.Write(Boundary);
            _writer.Write("\r\nContent-Disposition: form-data; name=\"");
            _writer.Write(Utils.HtmlEncode(fieldName));
            _writer.Write("\"");
            _writer.Write("; filename=\"");
            _writer.Write(alias);
            _writer.Write("\"\r\nContent-Type: ");
            _writer.Write(UploaderUtilities.GetMimeType(alias));
            _writer.Write("\r\n\r\n");
            // The header must reach the base stream before WriteInner writes raw bytes directly to
            // it, or the header and the file bytes would land out of order.
            _writer.Flush();

            // Outside emulation, the file bytes, or only the chunk's range, are copied straight to
            // the base stream; in emulation only the path, alias and chunk are kept.
            if (!EmulationMode)
            {
                _writer.Flush();
                WriteInner(_writer.BaseStream, localFile, chunk);
                _writer.Flush();
            }
            else
            {
                var data = new FieldData
                {
                    FieldName = fieldName,
                    FilePath = localFile.FilePath,
                    FieldValue = alias,
                    ChunkInfo = chunk
                };
                _allFields.Add(data);
            }

            // Each part ends with CRLF before the next boundary.
            _writer.Write("\r\n");
        }

        /// <summary>
        /// One recorded form entry: an empty FilePath marks a plain field whose FieldValue is its
        /// value; otherwise FieldValue is the file alias.
        /// </summary>
        private struct FieldData
        {
            public String FieldName;
            [MaybeNull] public String FilePath;
            [MaybeNull] public String FieldValue;
            public ChunkInfoElement? ChunkInfo;
        }
    }
}
