/*
 * An upload failure exception that carries an HttpErrorCode along with its message and inner
 * exception. The legacy serialization constructor and GetObjectData save and restore that code
 * under the "ErrorCode" key, next to the base exception's data.
 */
using System.Runtime.Serialization;
using System.Security;

namespace SelveNor.Fta
{
    [Serializable]
    public class UploadException : TransparentException
    {
        private const string FieldErrorCode = "ErrorCode";

        public UploadException() : base()
        {
        }

        public UploadException(string message) : base(message)
        {
        }

        public UploadException(string message, Exception baseEx) : base(message, baseEx)
        {
        }
#pragma warning disable 0809
        [Obsolete]
        protected UploadException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            ErrorCode =
                (HttpErrorCode)info.GetValue(FieldErrorCode, typeof(HttpErrorCode));
        }

        public HttpErrorCode ErrorCode
        {
            get;
            internal set;
        }

        [SecurityCritical]
        [Obsolete]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // The key written here must match the one read in the serialization constructor, or
            // deserialization cannot find the error code.
            info.AddValue(FieldErrorCode, ErrorCode, typeof(HttpErrorCode));
            base.GetObjectData(info, context);
        }
#pragma warning restore 0809
    }
}
