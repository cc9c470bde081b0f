/*
 * Copies a local file, or one byte range of it, into a request stream in fixed-size buffers. It
 * checks a cancel callback before every read and raises UploadFileInProgress with position and
 * rate at intervals. Once Canceled is set, it stays set and stops the copy. Handlers are kept in
 * the inherited Events list under a private key, and BufferSizeKb is clamped whenever it is read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SelveNor.Settings;
// ReSharper disable VirtualMemberCallInConstructor
// ReSharper disable MemberCanBeProtected.Global
// ReSharper disable AutoPropertyCanBeMadeGetOnly.Global
// ReSharper disable MemberCanBePrivate.Global
namespace SelveNor.Fta
{
    internal class RequestStreamHelper:DelegateListConsumer
    {
        private static readonly Object uploadFileInProgressEventKey = new Object();

        public event EventHandler<UploadFileEventArgs> UploadFileInProgress
        {
            add => Events.Add(uploadFileInProgressEventKey, value);
            remove => Events.Remove(uploadFileInProgressEventKey, value);
        }

        private const Int32 BufferSizeKbDefault = 256;
        private const Int32 BufferSizeKbMin = 16;
        private const Int32 BufferSizeKbMax = 10240;  // 10 MB

        private Int32 bufferSizeKb = BufferSizeKbDefault;

        public Boolean Canceled { get; private set; }

        [ServerConfigurableSetting(DefaultValue = BufferSizeKbDefault)]
        public Int32 BufferSizeKb
        {
            get
            {
                // Clamped on read and stored back: 0 or a negative value gives 256, 5 gives 16 and
                // 20000 gives 10240.
                if (bufferSizeKb <= 0)
                {
                    bufferSizeKb = BufferSizeKbDefault;
                }
                else if (bufferSizeKb < BufferSizeKbMin)
                {
                    bufferSizeKb = BufferSizeKbMin;
                }
                else if (bufferSizeKb > BufferSizeKbMax)
                {
                    bufferSizeKb = BufferSizeKbMax;
                }
                return bufferSizeKb;
            }
            set => bufferSizeKb = value;
        }

        public CancelUploadHandler? CancelUploadHandler { get; set; }

        /// <summary>
        /// Bytes per second: 1,048,576 bytes in 0.5 s gives 2,097,152. Zero bytes or a non-positive
        /// interval returns 0 instead of dividing.
        /// </summary>
        private static Int64 CalculateRate(Int64 delta, Double secondsExpired)
        {
            if (delta == 0 || secondsExpired <= 0) return 0;
            try
            {
                return (Int64)(delta / secondsExpired);
            }
            catch
            {
                return 0;
            }
        }

        public void WriteInner(Stream stream, ILocalFileInfo localFile, ChunkInfoElement? chunk)
        {
            // With the default of 256 KB, the buffer holds 262,144 bytes.
            var buf = new Byte[1024 * BufferSizeKb];
            using (var s = localFile.OpenRead())
            {
                if (chunk != null)
                {
                    if (chunk.Value.Start > 0)
                    {
                        s.Seek(chunk.Value.Start, SeekOrigin.Begin);
                    }
                }

                // Progress is reported about every 1% of the whole file length, not of the chunk,
                // or at least every 5 seconds.
                var notifyBytes = s.Length / 100;
                var notifyNextBytes = 0L;
                var notifyNextTime = DateTime.Now;
                var uploadedBytes = 0L;
                var lastNotifiedBytes = 0L;
                var lastNotified = DateTime.Now;

                while (true)
                {
                    // Checked before each read; once true, Canceled is never reset here and the
                    // loop stops.
                    if (CancelUploadHandler != null && CancelUploadHandler(localFile.FilePath))
                    {
                        Canceled = true;
                    }
                    if (Canceled)
                    {
                        break;
                    }

                    var len = buf.Length;
                    if (chunk != null)
                    {
                        // Caps the read at the bytes left in the chunk: start 1,000,000, size
                        // 500,000 and position 1,400,000 leave 100,000; at the chunk end this is 0
                        // and the loop ends.
                        var b = Math.Max(0, chunk.Value.Start + chunk.Value.Size - s.Position);
                        if (b < len)
                        {
                            len = (Int32)b;
                        }
                    }

                    if (len <= 0) break;

                    var br = (UInt32)s.Read(buf, 0, len);
                    // Reading nothing before any byte was sent means an empty file or a start past
                    // its end, and is reported as FileNotFoundException.
                    if (br == 0 && uploadedBytes == 0)
                    {
                        // Invalid file
                        throw new FileNotFoundException(Messages.Error_CannotUploadEmptyFiles, localFile.FilePath);
                    }
                    uploadedBytes += br;

                    if (Events[uploadFileInProgressEventKey] is EventHandler<UploadFileEventArgs> notifyHandler)
                    {
                        // The first pass always notifies because the threshold starts at 0; after
                        // that the threshold rises by one step per notice, so reads larger than 1%
                        // of the file notify on every pass.
                        if (uploadedBytes >= notifyNextBytes || DateTime.Now >= notifyNextTime)
                        {
                            // Update data
                            var delta = Math.Max(0, uploadedBytes - lastNotifiedBytes);
                            var timeSpan = DateTime.Now.Subtract(lastNotified);
                            var rate = CalculateRate(delta, timeSpan.TotalSeconds);
                            lastNotifiedBytes = uploadedBytes;
                            lastNotified = DateTime.Now;

                            // Notify
                            var pos = new FilePositionInfo
                            {
                                FilePath = localFile.FilePath,
                                FileLength = s.Length
                            };
                            if (chunk != null)
                            {
                                pos.ChunkStart = chunk.Value.Start;
                            }
                            // Bytes sent so far within the chunk, counted from the stream
                            // position, so the read just made is included before it is written
                            // out.
                            pos.ChunkUploadedBytes = s.Position - pos.ChunkStart;

                            notifyHandler(null, new UploadFileEventArgs(pos, new UploadStatistics(delta, rate)));

                            // Retry only after next 'notify' amount of bytes is uploaded
                            // ... or at least after 5 seconds
                            notifyNextBytes += notifyBytes;
                            notifyNextTime = DateTime.Now.AddSeconds(5);
                        }
                    }

                    // The zero-byte read at end of file still gets a final notice above before the
                    // loop ends.
                    if (br == 0)
                    {
                        break;
                    }

                    stream.Write(buf, 0, (Int32)br);
                }
            }

            // A canceled copy is not flushed.
            if (!Canceled)
            {
                stream.Flush();
            }
        }
    }
}
