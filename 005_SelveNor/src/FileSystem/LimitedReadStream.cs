/*
 * Wraps a stream so reads and writes stop at a set length, counted from the start of the
 * underlying stream rather than from the starting position. Create opens the source through a
 * factory, moves it to the start position and sets the limit. The wrapper takes ownership of the
 * source only after every setup step succeeds. Other members pass straight through.
 */
using System;
using System.IO;

namespace SelveNor.FileSystem
{
    public class LimitedReadStream : Stream
    {
        readonly Stream _source;
        /// <summary>
        /// Zero or less means no limit, and Length then reports the source length.
        /// </summary>
        long setLength;

        public bool CloseUnderlyingStream { get; set; }

        protected override void Dispose(bool disposing)
        {
            if (CloseUnderlyingStream)
            {
                _source.Dispose();
            }
            base.Dispose(disposing);
        }

        public LimitedReadStream(Stream source, bool closeUnderlyingStream)
        {
            _source = source;
            CloseUnderlyingStream = closeUnderlyingStream;
        }

        /// <summary>
        /// Until success, the wrapper does not own the source, so a failure disposes each object
        /// once. Example: position 100 and maxLength 150 leave 50 bytes readable.
        /// </summary>
        public static LimitedReadStream Create(Func<Stream> source, long position, long maxLength)
        {
            Stream fstr = null;
            LimitedReadStream lfstr = null;
            Boolean success = false;
            try
            {
                fstr = source();
                lfstr = new LimitedReadStream(fstr, false);
                lfstr.Position = position;
                lfstr.SetLength(maxLength);
                lfstr.CloseUnderlyingStream = true;
                success = true;
                return lfstr;
            }
            finally
            {
                if (!success)
                {
                    fstr?.Dispose();
                    lfstr?.Dispose();
                }
            }
        }

        public override Int64 Length
        {
            get
            {
                if (setLength > 0)
                {
                    return setLength;
                }
                return _source.Length;
            }
        }
        public override void SetLength(Int64 value)
        {
            setLength = value;
        }

        public override Int64 Position
        {
            get => _source.Position;
            set => _source.Position = value;
        }

        /// <summary>
        /// Clamps count to the bytes left before Length, or 0 at or past it. Example: Length 100,
        /// Position 90, count 4096 gives 10.
        /// </summary>
        Int32 ValidateByteCount(Int32 count)
        {
            Int64 bytes = Length - Position;
            return (Int32)Math.Max(0, Math.Min(count, bytes));
        }

        public override Boolean CanRead => _source.CanRead;
        public override Boolean CanWrite => _source.CanWrite;
        public override Boolean CanSeek => _source.CanSeek;
        public override Boolean CanTimeout => _source.CanTimeout;
        public override void Flush() => _source.Flush();
        /// <summary>
        /// Seek is not limited; past Length, reads return 0 bytes.
        /// </summary>
        public override Int64 Seek(Int64 offset, SeekOrigin origin) => _source.Seek(offset, origin);
        public override Int32 Read(Byte[] buffer, Int32 offset, Int32 count) => _source.Read(buffer, offset, ValidateByteCount(count));
        public override void Write(Byte[] buffer, Int32 offset, Int32 count) => _source.Write(buffer, offset, ValidateByteCount(count));

    }
}
