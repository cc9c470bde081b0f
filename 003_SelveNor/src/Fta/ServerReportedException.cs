/*
 * Exception for an error that the server itself reported, keeping the raw response text next to a
 * readable message. The response survives binary serialization under the "Response" key:
 * GetObjectData writes it and the protected constructor reads it back.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using System.Security;
using SelveNor.Settings;

namespace SelveNor.Fta
{
    [Serializable]
    public class ServerReportedException: TransparentException
    {
        private readonly String _response;
        private const String FIELD_RESPONSE = "Response";

        /// <summary>
        /// The message joins the readable error and the response through
        /// Utils.Messages.FullDetailsMask.
        /// </summary>
        public ServerReportedException([NotNull] String humanReadableError, [NotNull] String response)
            : base(Utils.Format(Utils.Messages.FullDetailsMask, humanReadableError, response))
        {
            _response = response;
        }

        /// <summary>
        /// These constructors leave Response null.
        /// </summary>
        public ServerReportedException([MaybeNull] String message) : base(message) {}
        public ServerReportedException() {}
        public ServerReportedException([MaybeNull] String message, Exception innerEx) : base(message, innerEx) {}

        [Obsolete]
        protected ServerReportedException([NotNull] SerializationInfo info, StreamingContext context) : base(info, context)
        {
            _response = info.GetString(FIELD_RESPONSE);
        }

        [SecurityCritical]
        [Obsolete]
        public override void GetObjectData([NotNull] SerializationInfo info, StreamingContext context)
        {
            // Response must be stored under the same key that the deserializing constructor reads.
            info.AddValue(FIELD_RESPONSE, _response);
            base.GetObjectData(info, context);
        }

        [MaybeNull]
        public String Response => _response;
    }
}
