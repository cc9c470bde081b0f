/*
 * Owns a stream until a reader or writer takes it over. Opening either marks the wrapper released,
 * so Dispose leaves the stream to the new reader or writer; a failure while opening disposes the
 * stream and rethrows. Release can also be called directly to hand ownership elsewhere.
 */
using System;
using System.IO;
using System.Text;

namespace SelveNor
{
    public sealed class StreamWrapper : IDisposable
    {
        private Stream _stream;
        private bool _released;

        public StreamWriter OpenWriter()
        {
            try
            {
                // UTF8Encoding(false) writes no byte-order mark.
                var reader = new StreamWriter(_stream, new UTF8Encoding(false));
                Release();
                return reader;
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        public void CopyTo(Stream destination)
        {
            _stream.CopyTo(destination);
        }


        public StreamReader OpenReader()
        {
            try
            {
                var reader = new StreamReader(_stream, Encoding.UTF8);
                Release();
                return reader;
            }
            catch
            {
                Dispose();
                throw;
            }
        }


        public StreamWrapper(Stream stream)
        {
            _stream = stream;
        }

        public void Release()
        {
            _released = true;
        }

        public void Dispose()
        {
            // Skips the stream once released, so the body runs at most once.
            if (!_released && _stream != null)
            {
                try
                {
                    _stream.Dispose();
                }
                catch (ObjectDisposedException)
                {
                    //Method may have been already been closed.
                }

                _released = true;
            }
        }
    }
}
