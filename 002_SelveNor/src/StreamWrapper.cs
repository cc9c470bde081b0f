/*
 * Wraps a stream so it can be handed on as a UTF-8 reader or writer, copied, or disposed. Opening
 * a reader or writer marks the wrapper as released, so Dispose then leaves the stream to its new
 * owner. If opening throws, the stream is disposed before the exception is rethrown.
 */
using System;
using System.IO;
using System.Text;

namespace SelveNor
{
    /// <summary>
    /// A stream wrapper class which lets inspect stream content determining its properties.
    /// </summary>
    public sealed class StreamWrapper : IDisposable
    {
        public StreamReader OpenReader()
        {
            try
            {
                var ret = new StreamReader(_stream, Encoding.UTF8);
                Release();
                return ret;
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        public StreamWriter OpenWriter()
        {
            try
            {
                // UTF8Encoding(false) writes no byte order mark.
                var ret = new StreamWriter(_stream, new UTF8Encoding(false));
                Release();
                return ret;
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

        public StreamWrapper(Stream stream)
        {
            _stream = stream;
        }

        private Stream _stream;
        private bool _released;

        public void Release()
        {
            _released = true;
        }

        public void Dispose()
        {
            // Returns without disposing when ownership was passed on through Release or no stream
            // was given, and a second call also returns here.
            if (_released || _stream == null)
            {
                return;
            }

            try
            {
                _stream.Dispose();
            }
            catch (ObjectDisposedException)
            {
            }

            _released = true;
        }
    }
}
