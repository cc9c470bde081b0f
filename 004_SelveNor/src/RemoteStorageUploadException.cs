using System;
using System.Collections.Generic;

namespace SelveNor
{
    /// <summary>
    /// An upload to the server failed; the message is the error text(s) the agent reported.
    /// </summary>
    internal class RemoteStorageUploadException : TransparentException
    {
        public RemoteStorageUploadException(string message)
            : base(message)
        {
        }

        public static RemoteStorageUploadException Create(string message)
        {
            return new RemoteStorageUploadException(message);
        }

        public static RemoteStorageUploadException Create(IEnumerable<string> messages)
        {
            return new RemoteStorageUploadException(string.Join(Environment.NewLine, messages));
        }
    }
}
