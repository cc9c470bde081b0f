using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SelveNor
{
    /// <summary>
    /// A transparent exception. The error message is simply an error message.
    /// </summary>
    /// <remarks>
    /// This should be used for errors to be shown directly to the user.
    /// </remarks>
    [Serializable]
    public class TransparentException : Exception
    {
        /// <summary>
        /// Instatiates a TransparentException
        /// </summary>
        public TransparentException()
        {
        }

        /// <summary>
        /// Instatiates a TransparentException based on a message
        /// </summary>
        /// <param name="message"></param>
        public TransparentException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Instatiates a TransparentException wrapping an inner exception
        /// </summary>
        /// <param name="message"></param>
        /// <param name="innerEx"></param>
        public TransparentException(string message, Exception innerEx)
            : base(message, innerEx)
        {
        }

        /// <summary>
        /// Instatiates a TransparentException from serialization info
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        protected TransparentException(SerializationInfo info,
            StreamingContext context)
            : base(info, context)
        {
        }

        /// <summary>
        /// Creates an instance of <see cref="TransparentException"/> based on errors.
        /// </summary>
        /// <param name="errors"></param>
        /// <returns></returns>
        public static TransparentException Create(IEnumerable<string> errors)
        {
            // Both builders produce TransparentException: the first from a message, the second
            // from a message and an inner exception. So whatever Utils.CreateException returns for
            // these errors is of this type and is shown to the user as it stands.
            return Utils.CreateException(errors, error => new TransparentException(error),
                (e, ex) => new TransparentException(e, ex));
        }
    }
}
