/*
 * Exception for a server response that the client could not interpret, carrying the response text.
 * Only the internal constructors set Response; the public ones leave it null. GetObjectData stores
 * the response under "Response", and the protected constructor restores it on deserialization.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using System.Security;
using SelveNor.Settings;

namespace SelveNor.Fta
{
    [Serializable]
    public class UnexpectedResponseException : TransparentException
    {
        private readonly String _response;
        private const String Response_Field = "Response";

        internal UnexpectedResponseException([NotNull] String message, Exception innerEx, String response)
            : base(message, innerEx)
        {
            _response = response;
        }

        internal UnexpectedResponseException([NotNull] String message, String response)
            : base(message)
        {
            _response = response;
        }

        public UnexpectedResponseException() {}

        [Obsolete]
        protected UnexpectedResponseException([NotNull] SerializationInfo info, StreamingContext context) : base(info, context)
        {
            if (info == null) throw new ArgumentNullException(nameof(info));
            _response = info.GetString(Response_Field);
        }
        public UnexpectedResponseException(String message) : base(message) {}
        public UnexpectedResponseException(String message, Exception innerEx) : base(message, innerEx) {}

        [MaybeNull]
        public String Response => _response;

        [SecurityCritical]
        [Obsolete]
        public override void GetObjectData([NotNull] SerializationInfo info, StreamingContext context)
        {
            // Stored before the base data, under the key the serialization constructor reads.
            info.AddValue(Response_Field, _response);
            base.GetObjectData(info, context);
        }
    }
}
