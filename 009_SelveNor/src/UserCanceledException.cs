using System;
using System.Runtime.Serialization;

namespace SelveNor
{
    /// <summary>
    /// An exception to use when a task cannot continue because the user cancel the operation
    /// </summary>
    [Serializable]
    public class UserCanceledException : Exception
    {
        /// <summary>
        /// Instatiates a UserCanceledException with a predefined message
        /// </summary>
        /// <remarks>
        /// Use <see cref="UserCanceledException(string)"/> if you need a customized message
        /// </remarks>
        public UserCanceledException() : this(Utils.LocalizeString(Messages.UserCanceled)) { }

        /// <summary>
        /// Instatiates a UserCanceledException with message
        /// </summary>
        /// <param name="message"></param>
        public UserCanceledException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Instatiates a UserCanceledException wrapping an inner exception
        /// </summary>
        /// <param name="message"></param>
        /// <param name="innerEx"></param>
        public UserCanceledException(string message, Exception innerEx)
            : base(message, innerEx)
        {
        }

        /// <summary>
        /// Instatiates a UserCanceledException from serialization info
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        protected UserCanceledException(SerializationInfo info,
            StreamingContext context)
            : base(info, context)
        {
        }
    }
}
